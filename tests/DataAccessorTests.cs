/*
 * Exercises DataAccessor against a live MySQL or MariaDB database. Each test starts from the three
 * rows that Db.Reset writes and reads results back through Db's separate connection, so a change
 * still inside a transaction is not yet visible there. Command values come from [!Type:Name]
 * tokens bound from a working set, from a DataRow under Constants.ParameterRow, or from connection
 * info parameters. A transaction begun on one accessor is reached by other accessors through its
 * returned id, and the idle transaction monitor is called directly by reflection.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using MySqlConnector;
using Sage.AOF;
using Xunit;

namespace Sage.Data.AOF.Tests
{
	/// <summary>
	/// Xunit creates a new instance for each test, so the constructor's reset runs before every
	/// test, and Db turns off parallel runs.
	/// </summary>
	public class DataAccessorTests
	{
		/// <summary>
		/// Includes Id, the primary key, which the command builder needs in order to write update
		/// and delete commands for a text select.
		/// </summary>
		const string SelectItems = "SELECT Id, Name, Qty FROM items ORDER BY Id";
		static readonly string Raw = DataAccessor.RawCommandsGroup;

		public DataAccessorTests()
		{
			Db.Reset();
		}

		static DataAccessor NewAccessor()
		{
			return new DataAccessor("MySql", Db.ConnectionString);
		}

		static WorkingSet Values(string name, object value)
		{
			WorkingSet ws = new WorkingSet();
			ws.AddValue(name, value);
			return ws;
		}

		[Fact]
		public void TestConnectionReachesTheServerAndFailsForAnUnknownDatabase()
		{
			NewAccessor().TestConnection();
			// An unknown database surfaces as the driver's own MySqlException.
			DataAccessor wrong = new DataAccessor("MySql", Db.ConnectionString.Replace("aof_test", "no_such_db"));
			Assert.Throws<MySqlException>(() => wrong.TestConnection());
		}

		[Fact]
		public void GetDataTableBindsTokensFromTheWorkingSetAndWantsExactlyOneTable()
		{
			WorkingSet ws = Values("MinQty", 4);
			ws.AddValue("Last", "plum");
			// Qty >= 4 keeps pear (5) and plum (7), and the Last token removes plum, leaving a
			// single pear row.
			DataTable table = NewAccessor().GetDataTable(Raw, "SELECT Name FROM items WHERE Qty >= [!Int32:MinQty] AND Name <> '[!String:Last]'", ws);
			Assert.Equal("pear", ((DataRow)Assert.Single(table.Rows))["Name"]);
			// A value goes as a parameter, so a quote in it is only data.
			Assert.Empty(NewAccessor().GetDataTable(Raw, "SELECT Name FROM items WHERE Name = [!String:Name]", Values("Name", "it's")).Rows);

			// Two result sets give a DataException whose message has the table count, 2, formatted
			// in.
			DataException e = Assert.Throws<DataException>(() => NewAccessor().GetDataTable(Raw, "SELECT 1; SELECT 2"));
			Assert.Equal(Db.Text("ToManyDataTables", 2), e.Message);
		}

		[Fact]
		public void StoredProcedureTakesItsParametersFromTheWorkingSetOrAParameterRow()
		{
			// MinId 2 selects ids 2 and 3, ordered so that pear comes first.
			DataTable table = NewAccessor().GetDataTable(Raw, "Call ItemsFrom [!Int32:MinId]", Values("MinId", 2));
			Assert.Equal(2, table.Rows.Count);
			Assert.Equal("pear", table.Rows[0]["Name"]);

			DataTable source = new DataTable();
			source.Columns.Add("Name", typeof(string));
			DataRow row = source.Rows.Add("plum");
			// The token reads the row's Name column and passes it to the procedure's ItemName
			// parameter; plum is Id 3.
			table = NewAccessor().GetDataTable(Raw, "Call ItemsNamed [!String:Name:Current:ItemName]", Values(Constants.ParameterRow, row));
			Assert.Equal(3, table.Rows[0]["Id"]);

			source.Columns[0].ColumnName = "Other";
			// Once the column is renamed, the token names a column the row lacks, and this throws
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => NewAccessor().GetDataTable(Raw, "Call ItemsNamed [!String:Name:Current:ItemName]", Values(Constants.ParameterRow, row)));
		}

		[Fact]
		public void ExecuteNonQueryAndScalarCommands()
		{
			NewAccessor().ExecuteNonQueryCommand(Raw, "UPDATE items SET Qty = [!Int32:Qty] WHERE Id = 1", Values("Qty", 40));
			// Item 1 now has 40, so the sum is 40 + 5 + 7 = 52.
			Assert.Equal(40L + 5 + 7, Convert.ToInt64(NewAccessor().ExecuteScalarCommand("SELECT SUM(Qty) FROM items")));
			// A query that returns no row gives null rather than an exception.
			Assert.Null(NewAccessor().ExecuteScalarCommand("SELECT Id FROM items WHERE Id > 10"));
		}

		[Fact]
		public void GetReaderKeepsItsConnectionUntilReleaseReader()
		{
			// With a pool of one connection, the last command can run only if ReleaseReader handed
			// the reader's connection back.
			DataAccessor accessor = new DataAccessor("MySql", Db.ConnectionString.TrimEnd(';') + ";Maximum Pool Size=1;Connection Timeout=3;");
			// With one pooled connection and a 3 second timeout, any command that needs a second
			// connection would time out.
			IDataReader reader = accessor.GetReader("SELECT Name FROM items ORDER BY Id", CommandBehavior.Default);
			Assert.True(reader.Read());
			Assert.Equal("apple", reader.GetString(0));
			accessor.ReleaseReader(reader);
			Assert.True(reader.IsClosed);
			// A reader that fails to open hands its connection back too.
			Assert.Throws<MySqlException>(() => accessor.GetReader("SELECT * FROM no_such_table", CommandBehavior.Default));
			Assert.Equal(3L, Convert.ToInt64(accessor.ExecuteScalarCommand("SELECT COUNT(*) FROM items")));
		}

		[Fact]
		public void UpdateFromDataTableThroughATextSelectInsertsUpdatesAndDeletes()
		{
			DataAccessor accessor = NewAccessor();
			DataTable table = accessor.GetDataTable(SelectItems);
			table.Rows[0]["Qty"] = 30;
			table.Rows[1].Delete();
			table.Rows.Add(4, "fig", 9);
			// A single call applies an update to item 1, a deletion of item 2 and an insertion of
			// item 4.
			accessor.UpdateFromDataTable(SelectItems, table);

			Assert.Equal(30, Db.Execute("SELECT Qty FROM items WHERE Id = 1"));
			Assert.Null(Db.NameOf(2));
			Assert.Equal("fig", Db.NameOf(4));
		}

		[Fact]
		public void UpdateFromDataTableThroughAStoredProcedureSelectUsesItsProcedures()
		{
			DataAccessor accessor = NewAccessor();
			WorkingSet ws = Values("MinId", 1);
			// MinId 1 returns all three rows in Id order, so Rows[2] is plum, Id 3.
			DataTable table = accessor.GetDataTable(Raw, "Call ItemsFrom [!Int32:MinId]", ws);
			table.Rows[0]["Name"] = "quince";
			table.Rows[2].Delete();
			table.Rows.Add(5, "lime", 1);
			// The select is a procedure, so the changes go through ItemsFrom_INSERT, _UPDATE and
			// _DELETE. Their parameter names, minus the @, become source columns and must match
			// Id, Name and Qty. The same working set binds MinId again.
			accessor.UpdateFromDataTable(Raw, "Call ItemsFrom [!Int32:MinId]", table, ws);

			Assert.Equal("quince", Db.NameOf(1));
			Assert.Equal("pear", Db.NameOf(2));
			Assert.Null(Db.NameOf(3));
			Assert.Equal("lime", Db.NameOf(5));
		}

		[Fact]
		public void UpdateFromDataTableWithACommandSet()
		{
			// The keys must be SelectCmd, InsertCmd, UpdateCmd and DeleteCmd. The update and
			// delete take Id from the Original version, so a row is still found by its original
			// key.
			Hashtable commands = new Hashtable();
			commands["SelectCmd"] = SelectItems;
			commands["InsertCmd"] = "Call ItemsFrom_INSERT [!Int32:Id:Current:Id] [!String:Name:Current:Name] [!Int32:Qty:Current:Qty]";
			commands["UpdateCmd"] = "Call ItemsFrom_UPDATE [!Int32:Id:Original:Id] [!String:Name:Current:Name] [!Int32:Qty:Current:Qty]";
			commands["DeleteCmd"] = "Call ItemsFrom_DELETE [!Int32:Id:Original:Id]";
			DataTable table = NewAccessor().GetDataTable(SelectItems);
			table.Rows[1]["Name"] = "peach";
			table.Rows[2].Delete();
			table.Rows.Add(6, "kiwi", 2);
			NewAccessor().UpdateFromDataTable(commands, table, null, DataViewRowState.ModifiedCurrent | DataViewRowState.Added | DataViewRowState.Deleted);

			Assert.Equal("peach", Db.NameOf(2));
			Assert.Null(Db.NameOf(3));
			Assert.Equal("kiwi", Db.NameOf(6));

			// An empty set and an unknown key such as Select each throw ArgumentException.
			Assert.Throws<ArgumentException>(() => NewAccessor().UpdateFromDataTable(new Hashtable(), table, null));
			Hashtable unknown = new Hashtable();
			unknown["Select"] = SelectItems;
			Assert.Throws<ArgumentException>(() => NewAccessor().UpdateFromDataTable(unknown, table, null));
		}

		[Fact]
		public void DeleteFromDataTableRunsTheDeleteCommand()
		{
			// Deleting Id 2 leaves 3 - 1 = 2 rows.
			NewAccessor().DeleteFromDataTable(Raw, "DELETE FROM items WHERE Id = [!Int32:Id]", Values("Id", 2));
			Assert.Null(Db.NameOf(2));
			Assert.Equal(2L, Db.Count());
		}

		[Fact]
		public void TransactionCommitsWorkDoneThroughItsId()
		{
			DataAccessor accessor = NewAccessor();
			// The id lets separate accessors join this transaction.
			int id = accessor.BeginTransaction();
			new DataAccessor("MySql", id).ExecuteNonQueryCommand("INSERT INTO items (Id, Name, Qty) VALUES (7, 'date', 1)");
			// The insert is not yet committed, so Db's connection sees no item 7, while a count
			// inside the transaction sees 4.
			Assert.Null(Db.NameOf(7));
			Assert.Equal(4L, Convert.ToInt64(new DataAccessor("MySql", id).ExecuteScalarCommand("SELECT COUNT(*) FROM items")));
			accessor.CommitTransaction();
			Assert.Equal("date", Db.NameOf(7));
		}

		[Fact]
		public void TransactionRollsBackAndReportsItsMisuse()
		{
			int id = NewAccessor().BeginTransaction(IsolationLevel.ReadCommitted);
			DataAccessor inTransaction = new DataAccessor("MySql", id);
			inTransaction.ExecuteNonQueryCommand("DELETE FROM items");
			// A rollback through a joined accessor ends the transaction for every holder of the id
			// and restores the three rows.
			inTransaction.RollbackTransaction();
			Assert.Equal(3L, Db.Count());

			DataException e = Assert.Throws<DataException>(() => inTransaction.CommitTransaction());
			Assert.Equal(Db.Text("NoActiveTransactionError"), e.Message);
			// After the rollback the id is no longer found, and the message has the id formatted
			// in.
			e = Assert.Throws<DataException>(() => new DataAccessor("MySql", id).ExecuteScalarCommand("SELECT 1"));
			Assert.Equal(Db.Text("TransactionNotFoundErrorFormat", id), e.Message);

			DataAccessor accessor = NewAccessor();
			accessor.BeginTransaction();
			e = Assert.Throws<DataException>(() => accessor.BeginTransaction());
			Assert.Equal(Db.Text("TransactionAlreadyOpenError"), e.Message);
			// The rollback keeps this test from leaving a transaction open.
			accessor.RollbackTransaction();
		}

		[Fact]
		public void TransactionMonitorRollsBackAnIdleTransaction()
		{
			// Both transactions below are begun with 0, and the monitor pass rolls both back.
			int id = NewAccessor().BeginTransaction(0);
			new DataAccessor("MySql", id).ExecuteNonQueryCommand("DELETE FROM items");
			IDbConnection connection = new DataAccessor("MySql", id).Provider.GetConnection();
			// A second idle transaction whose connection the server has ended, so its rollback fails.
			int broken = NewAccessor().BeginTransaction(0);
			// Ends the server side of the broken transaction's connection through Db's own
			// connection, using the connection id read inside that transaction.
			Db.Execute("KILL " + new DataAccessor("MySql", broken).ExecuteScalarCommand("SELECT CONNECTION_ID()"));
			// Runs one monitor pass with a null state argument.
			typeof(DataAccessor).Assembly.GetType("Sage.Data.AOF.TransactionPool")
				.GetMethod("TransactionMonitor", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { null });

			// The first transaction was rolled back and its connection closed. Both ids are then
			// unknown, including the one whose rollback failed.
			Assert.Equal(3L, Db.Count());
			Assert.Equal(ConnectionState.Closed, connection.State);
			Assert.Throws<DataException>(() => new DataAccessor("MySql", id).ExecuteScalarCommand("SELECT 1"));
			Assert.Throws<DataException>(() => new DataAccessor("MySql", broken).ExecuteScalarCommand("SELECT 1"));
		}

		[Fact]
		public void NamedCommandGroupResolvesToTheCallersCommands()
		{
			// The third argument names a command group that resolves to TestCommands, which maps
			// CountItems to a count query.
			Assert.Equal(3L, Convert.ToInt64(new DataAccessor("MySql", Db.ConnectionString, "TestItems").ExecuteScalarCommand("CountItems")));
		}

		[Fact]
		public void AConfiguredClassThatCannotBeCreatedIsADataExceptionNamingIt()
		{
			// Configuration names classes that cannot be created, and each error message includes
			// the configured name.
			DataException e = Assert.Throws<DataException>(() => new DataAccessor("MySqlMissing", Db.ConnectionString).ExecuteScalarCommand("SELECT 1"));
			Assert.Contains("NoSuchProvider", e.Message);
			e = Assert.Throws<DataException>(() => new DataAccessor("MySql", Db.ConnectionString, "MissingItems").ExecuteScalarCommand("CountItems"));
			Assert.Contains("NoSuchCommands", e.Message);
		}

		[Fact]
		public void FillSchemaInfoFillsThePrimaryKey()
		{
			DataAccessor accessor = NewAccessor();
			// Without FillSchemaInfo the table has no primary key; with it set, Id becomes the
			// key.
			Assert.Empty(accessor.GetDataTable(SelectItems).PrimaryKey);
			accessor.Provider.FillSchemaInfo = true;
			DataColumn[] key = accessor.GetDataTable(SelectItems).PrimaryKey;
			Assert.Equal("Id", Assert.Single(key).ColumnName);
		}

		[Fact]
		public void FreeConnectionClosesAConnectionOutsideATransaction()
		{
			DataAccessor accessor = NewAccessor();
			// After FreeConnection the accessor can still run commands.
			accessor.FreeConnection();
			Assert.Equal(3L, Convert.ToInt64(accessor.ExecuteScalarCommand("SELECT COUNT(*) FROM items")));
		}

		[Fact]
		public void ConnectionInfoCarriesParametersAndFlagsAndClones()
		{
			MySqlConnectionInfo info = new MySqlConnectionInfo(Db.ConnectionString);
			// The parameter binds MinId without any working set, so only plum (Id 3) matches. The
			// flag is appended to the connection string and sets the timeout to 7.
			info.SetParameter("MinId", 3);
			info.SetFlag("Connection Timeout", 7);
			DataAccessor accessor = new DataAccessor(info);
			Assert.Equal(7, accessor.Provider.GetConnection().ConnectionTimeout);
			Assert.Equal("plum", ((DataRow)Assert.Single(accessor.GetDataTable(Raw, "Call ItemsFrom [!Int32:MinId]").Rows))["Name"]);

			// The clone keeps the DbType, the connection string and the parameters.
			IConnectionInfo clone = info.Clone();
			Assert.Equal("MySql", clone.DBType);
			Assert.Equal(info.ConnectionString, clone.ConnectionString);
			Assert.Equal("plum", ((DataRow)Assert.Single(new DataAccessor(clone).GetDataTable(Raw, "Call ItemsFrom [!Int32:MinId]").Rows))["Name"]);
		}

		[Fact]
		public void ExceptionCarriesTheProvidersConfiguredHandler()
		{
			// Only the MySqlWithHandler provider has a configured handler, and the thrown
			// exception carries it in its Data; the plain MySql provider adds no entry.
			Exception e = Assert.ThrowsAny<Exception>(() => new DataAccessor("MySqlWithHandler", Db.ConnectionString).ExecuteNonQueryCommand("SELECT * FROM no_such_table"));
			Assert.IsType<TestExceptionHandler>(e.Data[Constants.DataAccessExceptionHandler]);
			e = Assert.ThrowsAny<Exception>(() => NewAccessor().ExecuteNonQueryCommand("SELECT * FROM no_such_table"));
			Assert.False(e.Data.Contains(Constants.DataAccessExceptionHandler));
		}
	}
}
