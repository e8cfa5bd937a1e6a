namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for IDbCommands.
	/// </summary>
	public interface IDbCommands
	{
		/// <summary>
		/// Maps a command name to the command text to execute.
		/// </summary>
		string Command(string commandName) ;
	}
}
