/*
 * Exercises the data agents against the test database. Each test builds a working set the way a
 * host does, with a connection info under Main and DefaultConnectionKey naming it, then activates
 * agents and checks the working set and, through Db's connection, the table. Transactions are
 * named: agents join one through TransactionName, and after a commit or rollback the tests check
 * that neither the name nor the name plus Connection is left in the working set.
 */
using System;
using System.Data;
using Sage.AOF;
using Xunit;

namespace Sage.Data.AOF.Tests
{
	/// <summary>
	/// Xunit creates a new instance for each test, so the constructor's reset gives every test the
	/// same three rows.
	/// </summary>
	public class DataAgentTests
	{
		static readonly string Raw = DataAccessor.RawCommandsGroup;

		public DataAgentTests()
		{
			Db.Reset();
		}

		/// <summary>
		/// The host's part: a connection under a key, and DefaultConnectionKey naming it.
		/// </summary>
		static WorkingSet HostWorkingSet()
		{
			WorkingSet ws = new WorkingSet();
			ws.AddValue("Main", new MySqlConnectionInfo(Db.ConnectionString));
			ws.AddValue("DefaultConnectionKey", "Main");
			return ws;
		}

		static ExecuteNonQueryCommandAgent NonQuery(string command)
		{
			ExecuteNonQueryCommandAgent agent = new ExecuteNonQueryCommandAgent();
			agent.CommandGroup = Raw;
			agent.Command = command;
			return agent;
		}

		static GetScalarDataAgent Scalar(string command)
		{
			GetScalarDataAgent agent = new GetScalarDataAgent();
			agent.CommandGroup = Raw;
			agent.Command = command;
			agent.ResultingObjectName = "Result";
			return agent;
		}

		/// <summary>
		/// The wrapper activates its sub agents in order inside a single transaction named Work.
		/// </summary>
		static CompositeTranWrapperAgent Wrapper(params IAgent[] subAgents)
		{
			CompositeTranWrapperAgent wrapper = new CompositeTranWrapperAgent();
			wrapper.TransactionName = "Work";
			wrapper.SubAgents.AddRange(subAgents);
			return wrapper;
		}

		[Fact]
		public void CompositeTranWrapperCommitsWhenAllSubAgentsSucceed()
		{
			WorkingSet ws = HostWorkingSet();
			ws.AddValue("Name", "fig");
			// Both sub agents commit together: fig is added as item 8 and item 1 is removed.
			Wrapper(NonQuery("INSERT INTO items (Id, Name, Qty) VALUES (8, '[!String:Name]', 1)"), NonQuery("DELETE FROM items WHERE Id = 1")).Activate(ws);
			Assert.Equal("fig", Db.NameOf(8));
			Assert.Null(Db.NameOf(1));
			Assert.False(ws.Contains("Work") || ws.Contains("WorkConnection"));
		}

		[Fact]
		public void CompositeTranWrapperRollsBackWhenASubAgentFails()
		{
			WorkingSet ws = HostWorkingSet();
			// The first sub agent deletes every row and the second fails. The DataException
			// message starts with the TransactionFailed text and includes the server's error, and
			// the rollback leaves all three rows.
			CompositeTranWrapperAgent wrapper = Wrapper(NonQuery("DELETE FROM items"), NonQuery("INSERT INTO no_such_table VALUES (1)"));
			DataException e = Assert.Throws<DataException>(() => wrapper.Activate(ws));
			Assert.StartsWith(Db.Text("TransactionFailed", ""), e.Message);
			Assert.Contains("no_such_table", e.Message);
			Assert.Equal(3L, Db.Count());
			Assert.False(ws.Contains("Work") || ws.Contains("WorkConnection"));
		}

		[Fact]
		public void BeginTransactionRefusesANameAlreadyInTheWorkingSet()
		{
			WorkingSet ws = HostWorkingSet();
			ws.AddValue("Work", 99);
			// A value that already exists under the name gives a plain Exception with the
			// WorkingSetContainsTransaction message.
			Exception e = Assert.Throws<Exception>(() => new BeginTransactionAgent("Work").Activate(ws));
			Assert.Equal(Db.Text("WorkingSetContainsTransaction", "Work"), e.Message);
		}

		[Fact]
		public void AgentsJoinANamedTransactionUntilItIsCommitted()
		{
			WorkingSet ws = HostWorkingSet();
			BeginTransactionAgent begin = new BeginTransactionAgent("Work");
			begin.IsoLevel = IsolationLevel.ReadCommitted;
			begin.Activate(ws);
			ExecuteNonQueryCommandAgent delete = NonQuery("DELETE FROM items WHERE Id = 2");
			delete.TransactionName = "Work";
			delete.Activate(ws);
			GetScalarDataAgent count = Scalar("SELECT COUNT(*) FROM items");
			count.TransactionName = "Work";
			// Inside the transaction the count sees 3 - 1 = 2, while Db's separate connection
			// still sees 3 until the commit.
			count.Activate(ws);
			Assert.Equal(2L, Convert.ToInt64(ws.GetValue("Result")));
			Assert.Equal(3L, Db.Count());

			new CommitTransactionAgent("Work").Activate(ws);
			Assert.Equal(2L, Db.Count());
			Assert.False(ws.Contains("Work") || ws.Contains("WorkConnection"));
		}

		[Fact]
		public void GetDataAgentFillsTheWorkingSetOrAParentDataSet()
		{
			WorkingSet ws = HostWorkingSet();
			GetDataAgent agent = new GetDataAgent();
			agent.CommandGroup = Raw;
			agent.Command = "SELECT Name FROM items ORDER BY Id";
			agent.ResultingTableName = "Fruit";
			agent.Activate(ws);
			Assert.Equal("apple", ((DataTable)ws.GetValue("Fruit")).Rows[0]["Name"]);

			agent = new GetDataAgent();
			agent.CommandGroup = Raw;
			agent.Command = "SELECT Qty FROM items ORDER BY Id";
			agent.ResultingTableName = "Quantities";
			// With ParentDataSetName set, the table goes into the Stock DataSet under Quantities,
			// not into the working set itself. Its Rows[1] is pear, with Qty 5.
			agent.ParentDataSetName = "Stock";
			agent.Activate(ws);
			Assert.Equal(5, ((DataSet)ws.GetValue("Stock")).Tables["Quantities"].Rows[1]["Qty"]);
			Assert.False(ws.Contains("Quantities"));
		}

		[Fact]
		public void GetScalarDataAgentStoresTheFirstValue()
		{
			WorkingSet ws = HostWorkingSet();
			ws.AddValue("Id", 3);
			// Id 3 binds to plum, and the agent stores that single value under Result.
			Scalar("SELECT Name FROM items WHERE Id = [!Int32:Id]").Activate(ws);
			Assert.Equal("plum", ws.GetValue("Result"));
		}

		[Fact]
		public void UpdateFromDataTableAgentTakesTheTableFromADataSetOrTheWorkingSet()
		{
			const string select = "SELECT Id, Name, Qty FROM items ORDER BY Id";
			WorkingSet ws = HostWorkingSet();
			DataTable table = new DataAccessor(new MySqlConnectionInfo(Db.ConnectionString)).GetDataTable(select);
			table.TableName = "Fruit";
			table.Rows[0]["Qty"] = 11;
			// The table returned by GetDataTable already belongs to a DataSet, which is stored
			// here under Stock.
			ws.AddValue("Stock", table.DataSet);
			UpdateFromDataTableAgent agent = new UpdateFromDataTableAgent();
			agent.CommandGroup = Raw;
			agent.Command = select;
			agent.DataSetName = "Stock";
			agent.DataTableName = "Fruit";
			agent.Activate(ws);
			Assert.Equal(11, Db.Execute("SELECT Qty FROM items WHERE Id = 1"));

			table.Rows[1].Delete();
			// The table keeps its pending deletion once removed from the DataSet. With an empty
			// DataSetName, the agent then reads Fruit straight from the working set.
			table.DataSet.Tables.Remove(table);
			ws.AddValue("Fruit", table);
			agent.DataSetName = "";
			agent.Activate(ws);
			Assert.Null(Db.NameOf(2));
		}

		[Fact]
		public void DataAgentBaseAppliesQueuedValuesAndPrefersItsConnectionKey()
		{
			WorkingSet ws = HostWorkingSet();
			ws.AddValue("Bad", new MySqlConnectionInfo(Db.ConnectionString.Replace("aof_test", "no_such_db")));
			ws.AddValue("DefaultConnectionKey", "Bad");
			ws.AddValue("Label", "old");
			ws.AddValue("Stale", 1);
			GetScalarDataAgent agent = Scalar("SELECT COUNT(*) FROM items WHERE Id >= [!Int32:MinId]");
			// The agent's own ConnectionKey, Main, wins over the default, which points at a
			// database that does not exist.
			agent.ConnectionKey = "Main";
			agent.AddWorkingSetValueOnActivate("MinId", 2);
			agent.SetWorkingSetValueOnActivate("Label", "new");
			agent.RemoveWorkingSetValueOnActivate("Stale");
			// Removing an absent name does not make the activation fail.
			agent.RemoveWorkingSetValueOnActivate("Absent");
			agent.Activate(ws);
			// MinId 2 counts ids 2 and 3, giving 2.
			Assert.Equal(2L, Convert.ToInt64(ws.GetValue("Result")));
			Assert.Equal("new", ws.GetValue("Label"));
			Assert.False(ws.Contains("Stale"));

			// Without a ConnectionKey, the agent uses the bad default connection and fails.
			Assert.ThrowsAny<Exception>(() => Scalar("SELECT 1").Activate(ws));
		}

		[Fact]
		public void DataAgentBaseWithARequiredTransactionMissingThrows()
		{
			GetScalarDataAgent agent = Scalar("SELECT 1");
			agent.TransactionName = "Missing";
			agent.TransactionRequired = true;
			// A required transaction that is absent from the working set throws ArgumentException.
			Assert.Throws<ArgumentException>(() => agent.Activate(HostWorkingSet()));

			agent = Scalar("SELECT 1");
			agent.TransactionName = "Missing";
			WorkingSet ws = HostWorkingSet();
			// When the transaction is not required, the agent runs on the default connection
			// instead.
			agent.Activate(ws);
			Assert.Equal(1L, Convert.ToInt64(ws.GetValue("Result")));
		}
	}
}
