using Sage.AOF ;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for IDataAdapterExtensions.
	/// </summary>
	public interface IDataAdapterExtensions
	{
		/// <summary>
		/// Gives the adapter the WorkingSet to use for its parameters.
		/// </summary>
		void SetWorkingSet(WorkingSet ws) ;
	}
}
