namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for RawCommandProvider.
	/// </summary>
	internal class RawCommandProvider : IDbCommands
	{
		public RawCommandProvider()
		{}

		/// <summary>
		/// Identity mapping: the command name is used directly as the command text.
		/// </summary>
		public string Command(string commandName) { return commandName ; }
	}
}
