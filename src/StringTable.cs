/*
 * Returns localized text by id from the resource set embedded in this assembly, using the current
 * UI culture. An unknown id yields null.
 */
using System.Reflection;
using System.Resources;

namespace Sage.Data.AOF {
	/// <summary>
	/// Summary description for StringTable.
	/// </summary>
	internal class StringTable {
		private StringTable() {
		}
		public static string GetString(string id) {
			return _resources.GetString(id) ;
		}
		private static readonly ResourceManager _resources = 
			new ResourceManager("Sage.Data.AOF.StringTable",Assembly.GetExecutingAssembly());
	}
}
