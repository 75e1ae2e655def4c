using System;
using System.IO;
using System.Text.Json;

namespace wLibrary {
	public static class wJson {
		/// <summary>
		/// Returns false, with value left at its default, when the file is missing, unreadable or
		/// not JSON of T.
		/// </summary>
		public static bool deserializeFile<T>(out T? value,string path) {
			value=default;
			try {
				value=JsonSerializer.Deserialize<T>(File.ReadAllText(path));
				return true;
			} catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) {
				return false;
			}
		}

		public static void serializeFile(object value,bool indented,string path) {
			File.WriteAllText(path,JsonSerializer.Serialize(value,value.GetType(),new JsonSerializerOptions { WriteIndented=indented }));
		}
	}
}
