/*
 * Keeps static values shared across the app, including one Setting instance, and calls
 * Setting.load once the base startup work has run.
 */
using System.Windows;

namespace SyravanServer {
	public partial class App:Application {
		public static string serviceArg="service server";
		public static string serviceName="SyravanService";
		public static Setting setting=new Setting();

		protected override void OnStartup(StartupEventArgs e) {
			base.OnStartup(e);
			Setting.load();
		}
	}
}
