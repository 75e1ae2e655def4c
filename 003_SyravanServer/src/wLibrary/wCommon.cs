using System;

namespace wLibrary {
	public static class wCommon {
		/// <summary>
		/// The folder of the running program, where its settings and the service executable lie.
		/// </summary>
		public static string baseDirectory => AppContext.BaseDirectory;
	}
}
