using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace WatchFileAndBuild {
	/// <summary>
	/// Watches the working folder, runs a full Ant build once, then polls a queue of changed paths
	/// and builds the packaging configs they affect.
	/// </summary>
	class Program {

		static int bufferSize = 65536;
		static string WorkPath = Environment.CurrentDirectory;

		static Dictionary<string,string> fileMaps = new Dictionary<string,string>();
		static Dictionary<string,string> changeFileList = new Dictionary<string,string>();
		static System.Collections.ArrayList buildFileList = new System.Collections.ArrayList();

        static int dueTime = 384;
        static int period = 1000;

		static System.Threading.Timer buildTimer = null;

		static void Main(string[] args) {

			Thread m_thread = new Thread(new ThreadStart(OnConsoleLoad));
			m_thread.Start();

		}

		static void OnConsoleLoad() {

			LogMessage ("当前工作目录是:"+WorkPath);


			FileSystemWatcher watcher = new FileSystemWatcher (WorkPath);
			watcher.IncludeSubdirectories = true;
			watcher.InternalBufferSize = bufferSize;
			watcher.NotifyFilter =  NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size| NotifyFilters.LastWrite;

			watcher.Changed += new FileSystemEventHandler(OnFileOrFolderChanged);
			watcher.Created += new FileSystemEventHandler(OnFileOrFolderChanged);
			watcher.Renamed += new RenamedEventHandler (OnFileOrFolderChanged);

			watcher.EnableRaisingEvents = true;

			PackAll ();

            LogMessage("===正在监控文件变化，点击关闭按钮或者按Ctrl+C退出===");

			

			// The timer starts only after the full build has been launched; events raised before
			// then are already queued.
			// It fires once, and each tick sets the next so ticks don't pile up.
			buildTimer = new System.Threading.Timer(new System.Threading.TimerCallback(WatchFileListChange), null, dueTime, Timeout.Infinite);

            Win32NotifyIcon.setMonitor();

            Console.Read();
		}

		static void OnFileOrFolderChanged(object sender, FileSystemEventArgs e) {

			string filePath = e.FullPath;

			// The watcher raises events on its own threads, so access to the queue is locked; one
			// save often fires several events, and a path already queued is skipped.
			lock (changeFileList) {
				if(string.IsNullOrEmpty(filePath)||IsIgnoreFile(filePath)||changeFileList.ContainsKey(filePath))
				{
					return;
				}

				changeFileList.Add (filePath, filePath);
			}

		} 

		static void WatchFileListChange(object state) {

			// The lock is held through the whole build, so events arriving meanwhile wait and are
			// queued for the next tick.
			lock (changeFileList) {
				if (changeFileList.Count > 0) {
					var filepath_list = new List<string> ();
					foreach (var fileKV in changeFileList) {
						filepath_list.Add (fileKV.Key);
					}
					// The queue is cleared before building so the paths copied above are built
					// only once.
					changeFileList.Clear ();
					BuildFileList (filepath_list);
				}
			}
			buildTimer.Change (period, Timeout.Infinite);


		}


		static void BuildFileList(List<string> paths) {
			foreach (String path in paths) {
				BuildFile (path);

                // Spaces out the Ant launches, which are started without waiting for them to
                // finish.
                Thread.Sleep(100);
            }
		}

		static void PackAll() {
			string antFile = Path.Combine (WorkPath, "packAll.xml");
			if (System.IO.File.Exists(antFile) ) {
				CallAnt (antFile, false);
			} else {
				LogMessage ("找不到全量打包的配置文件", true);
			}
		}

		static void CallAnt(string file, bool hideWindow ) {
			


			LogMessage ("执行Ant构建："+Path.GetFileName(file));

            ProcessStartInfo pi = new ProcessStartInfo("ant", "-f \"" + file + "\"");

            //hideWindow是否显示命令窗口
			if (hideWindow ) {
                pi.WindowStyle = ProcessWindowStyle.Hidden;
            }

			// Only the handle is released; Ant runs on.
			Process.Start(pi)?.Dispose();
		}

		private static void BuildFile(string filePath) {

			if (IsJsFile (filePath)) {
				var fn = Path.GetFileName (filePath);

				LogMessage ("检测到JS文件变动：" + fn, true);

				//调用Ant打包
				foreach (string packFileName in System.IO.Directory.GetFiles(WorkPath, "*.pack.js.xml")) {

					// Each config's text is cached by full path; an edited config refreshes it below.
					if (!fileMaps.ContainsKey (packFileName)) {
						try {
							var content=System.IO.File.ReadAllText (packFileName, Encoding.Default);
							fileMaps.Add (packFileName,content);
						} catch (IOException e) {
							// A config that can't be read now (one still being saved is run itself
							// when its change arrives) is skipped, and read again next time.
							LogMessage ("读取打包配置失败：" + e.Message);
							continue;
						}
					} 
					// A plain substring match on the file name: "a.js" also matches a config that
					// lists "aa.js".
					if (fileMaps [packFileName].Contains (fn)) {
						CallAnt (packFileName, true);
					}

				}

			} else if (IsBuildFile(filePath)) {
				//调用Ant

				if (System.IO.File.Exists (filePath)) {

					var fn = Path.GetFileName (filePath);

					LogMessage ("检测到XML文件变动：" + fn, true);
					CallAnt (filePath, true);
					try {
						fileMaps [filePath] = System.IO.File.ReadAllText (filePath, Encoding.Default);
					} catch (IOException) {
						// Not readable now: the script branch reads it again rather than use older text.
						fileMaps.Remove (filePath);
					}
				}

			}
		}

		private static bool IsBuildFile(string filePath) {
			return (Path.GetFileName (filePath).EndsWith (".pack.js.xml"));
		}

		private static bool IsJsFile(string filePath) {
			return filePath.EndsWith (".js");
		}

		private static bool IsIgnoreFile(string filePath) {

			// The ".svn" check is case-sensitive, while the "packs" folder check is not.
			return (filePath.IndexOf (".svn") > -1) || (filePath.ToLower ().IndexOf (Path.DirectorySeparatorChar + "packs" + Path.DirectorySeparatorChar) > -1);
		}


		private static void LogMessage(string msg,bool isShowTip=false) {
			msg = GetDateStr () + msg;


			if (isShowTip) {

                Win32NotifyIcon.showTips(msg);

			} 



			Console.WriteLine (msg);
		}

		private static string GetDateStr () { 
			
			return DateTime.Now.ToString("[HH:mm:ss] ");
		}
				

	}
}
