/*
 * Describes a database connection by type and connection string, collects flags and named
 * parameters, applies them to a WorkingSet and clones itself.
 */
using Sage.AOF ;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for IConnectionInfo.
	/// </summary>
	public interface IConnectionInfo 
	{
		string DBType {
			get ;
		}
		string ConnectionString {
			get ;
		}
		void SetFlag(string flagName, object flagValue) ;
		void SetParameter(string parameterName, object value) ;
		void ApplyParameters(WorkingSet ws) ;

		IConnectionInfo Clone() ;
	}
}
