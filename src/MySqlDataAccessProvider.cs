using System.Data;
using MySqlConnector;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Data access provider for MariaDB and MySQL, registered as DbType "MySql" in
	/// Data\Providers\Providers.xml.
	/// </summary>
	public class MySqlDataAccessProvider : DataAccessProvider
	{
		public MySqlDataAccessProvider() { }

		protected override IDbConnection CreateConnection(string connectionString)
		{
			return new MySqlConnection(connectionString);
		}

		protected override IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand)
		{
			return new MySqlDataAdapter((MySqlCommand)selectCommand);
		}

		/// <summary>
		/// A text select gets a command builder; for a stored procedure select, GetDataAdapter has
		/// made the _INSERT, _UPDATE and _DELETE commands, which get their parameters here.
		/// </summary>
		protected override void BuildUpdateCommands(IDbDataAdapter adapter)
		{
			MySqlDataAdapter mySqlAdapter = (MySqlDataAdapter)adapter;
			if(mySqlAdapter.SelectCommand.CommandType != CommandType.StoredProcedure)
			{
				new MySqlCommandBuilder(mySqlAdapter);
				return;
			}
			foreach(MySqlCommand command in new MySqlCommand[] { mySqlAdapter.InsertCommand, mySqlAdapter.UpdateCommand, mySqlAdapter.DeleteCommand })
			{
				command.Transaction = mySqlAdapter.SelectCommand.Transaction;
				MySqlCommandBuilder.DeriveParameters(command);
				foreach(MySqlParameter parameter in command.Parameters)
				{
					parameter.SourceColumn = parameter.ParameterName.TrimStart('@');
				}
			}
		}

		protected override void FillSchema(DataSet dataset, IDataAdapter adapter)
		{
			adapter.FillSchema(dataset, SchemaType.Mapped);
		}
	}
}
