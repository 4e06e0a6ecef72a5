using System.Drawing;

namespace WatchFileAndBuild.Properties {
	/// <summary>
	/// The program's resources: the tray icon, embedded from Properties/App.ico.
	/// </summary>
	internal static class Resources {

		internal static Icon App {
			get { return new Icon (typeof (Resources).Assembly.GetManifestResourceStream ("WatchFileAndBuild.Properties.App.ico")); }
		}
	}
}
