namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for ITestConnection.
	/// </summary>
	public interface ITestConnection
	{
		/// <summary>
		/// Verifies that a connection can be made.
		/// </summary>
		void TestConnection() ;
	}
}
