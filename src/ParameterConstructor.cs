/*
 * Turns command text into parameter definitions through DataAccessProvider.GetDefinedParameters,
 * either as full ParameterInfo objects or as a table of names.
 */
using System.Collections;

namespace Sage.Data.AOF {
	/// <summary>
	/// Summary description for ParameterConstructor.
	/// </summary>
	public static class ParameterConstructor {
		public static Hashtable GetParameters(string commandText) {
			Hashtable parameters = new Hashtable() ;
			ParameterInfo[] parameterInfo = DataAccessProvider.GetDefinedParameters( commandText ) ;
			foreach ( ParameterInfo param in parameterInfo ) {
				// Every name maps to null, and Hashtable.Add throws if a name comes back twice.
				parameters.Add( param.Name, null ) ;
			}
			return parameters ;
		}
		public static ParameterInfo[] GetFullParameterDefinitions(string commandText) {
			return DataAccessProvider.GetDefinedParameters( commandText ) ;
		}
	}
}
