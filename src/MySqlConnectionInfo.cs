namespace Sage.Data.AOF
{
	/// <summary>
	/// Connection information for the "MySql" DbType, built from a connection string.
	/// </summary>
	public class MySqlConnectionInfo : ConnectionInfo
	{
		readonly string _connectionString;

		public MySqlConnectionInfo(string connectionString) : base("MySql")
		{
			_connectionString = connectionString;
		}

		protected override IConnectionInfo CreateType()
		{
			return new MySqlConnectionInfo(_connectionString);
		}

		/// <summary>
		/// The connection string followed by the flags that no subclass handled.
		/// </summary>
		protected override string GetConnectionString()
		{
			return _connectionString.TrimEnd(';') + ";" + AdditionalFlags;
		}
	}
}
