/*
 * Shows a tray icon that carries balloon tips for build messages, and hides it when the console
 * gets Ctrl+C or a close event. The static constructor creates the icon hidden and builds the
 * handler delegate; setMonitor then shows the icon and registers that handler, and showTips pops
 * one balloon per message.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace WatchFileAndBuild
{
    public class Win32NotifyIcon
    {
        public delegate bool ControlCtrlDelegate(int CtrlType);

        [DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(ControlCtrlDelegate HandlerRoutine, bool Add);

        

        public static bool HandlerRoutine(int CtrlType)
        {
            switch (CtrlType)
            {
                case 0: //Ctrl+C
                    notifyIcon.Visible = false;

                    break;


                case 2://关闭窗口

                    notifyIcon.Visible = false;

                    break;
            }

            // Returning false passes the event on to the next handler, so the default one still
            // ends the process.
            return false;
        }

        private static ContextMenuStrip contextMenuStrip;

        private static NotifyIcon notifyIcon = null;

        public const int tipTimeout = 1000;

        static Win32NotifyIcon()
        {
            notifyIcon = new NotifyIcon();
            contextMenuStrip = new ContextMenuStrip();

            notifyIcon.Icon = Properties.Resources.App;
            

            notifyIcon.Visible = false;

            // 声明处理程序.
            cancelHandler = new ControlCtrlDelegate(HandlerRoutine);
        }

        /// <summary>
        /// Holding the delegate in a static field keeps it alive while kernel32 keeps a pointer to
        /// it.
        /// </summary>
        private static ControlCtrlDelegate cancelHandler = null;

        public static void setMonitor()
        {
            notifyIcon.Visible = true;
            SetConsoleCtrlHandler(cancelHandler, true);
        }

        public static void showTips(string msg)
        {
            notifyIcon.ShowBalloonTip(Win32NotifyIcon.tipTimeout, null,msg, ToolTipIcon.None);
        }

    }
}
