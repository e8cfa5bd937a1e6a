namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for IDbCommandsFactory.
	/// </summary>
	public interface IDbCommandsFactory
	{
		/// <summary>
		/// Lets callers check for a group before calling Commands.
		/// </summary>
		bool Contains(string commandGroup) ;
		IDbCommands Commands(string commandGroup) ;
	}
}
