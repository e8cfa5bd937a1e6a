/*
 * Builds a working set that holds a MySQL connection info under Store and names it as the default
 * connection. It then activates a transaction wrapper whose sub agents create the example_items
 * table and an insert procedure, and call that procedure once for each extra argument. After that,
 * two agents read the rows and their count into the working set, and the program prints them. The
 * reads come after the wrapper's activation, so they see the rows it committed.
 */
using System;
using System.Data;
using Sage.AOF;
using Sage.Data.AOF;

namespace Example
{
	/// <summary>
	/// Does the agent host's part: a working set with a connection, the data agents activated on it.
	/// Usage: Example.exe "connection string" item...
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			// Without arguments there is no connection string, so the program prints its usage and
			// exits with 1.
			if(args.Length < 1)
			{
				Console.Error.WriteLine("Usage: Example.exe \"<connection string>\" [item ...]");
				return 1;
			}
			string raw = DataAccessor.RawCommandsGroup;
			WorkingSet workingSet = new WorkingSet();
			workingSet.AddValue("Store", new MySqlConnectionInfo(args[0]));
			// Agents that have no ConnectionKey of their own fall back to the connection named
			// here.
			workingSet.AddValue("DefaultConnectionKey", "Store");

			CompositeTranWrapperAgent wrapper = new CompositeTranWrapperAgent();
			wrapper.TransactionName = "AddItems";
			ExecuteNonQueryCommandAgent create = new ExecuteNonQueryCommandAgent();
			create.CommandGroup = raw;
			create.Command = "CREATE TABLE IF NOT EXISTS example_items (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(100) NOT NULL)";
			wrapper.SubAgents.Add(create);
			ExecuteNonQueryCommandAgent createProcedure = new ExecuteNonQueryCommandAgent();
			createProcedure.CommandGroup = raw;
			createProcedure.Command = "CREATE PROCEDURE IF NOT EXISTS example_add_item(IN ItemName VARCHAR(100)) INSERT INTO example_items (Name) VALUES (ItemName)";
			wrapper.SubAgents.Add(createProcedure);
			// The loop starts at 1 because args[0] is the connection string. For example, the
			// arguments conn, a and b add two insert agents.
			for(int i = 1; i < args.Length; i++)
			{
				ExecuteNonQueryCommandAgent insert = new ExecuteNonQueryCommandAgent();
				insert.CommandGroup = raw;
				insert.Command = "Call example_add_item [!String:ItemName]";
				// The value is put into the working set when this agent activates, so each insert
				// binds its own item to the ItemName token.
				insert.SetWorkingSetValueOnActivate("ItemName", args[i]);
				wrapper.SubAgents.Add(insert);
			}
			// If a sub agent fails, the wrapper rolls back and throws, so the reads below never
			// run.
			wrapper.Activate(workingSet);

			GetDataAgent items = new GetDataAgent();
			items.CommandGroup = raw;
			items.Command = "SELECT Id, Name FROM example_items ORDER BY Id";
			items.ResultingTableName = "Items";
			items.Activate(workingSet);
			GetScalarDataAgent count = new GetScalarDataAgent();
			count.CommandGroup = raw;
			count.Command = "SELECT COUNT(*) FROM example_items";
			count.ResultingObjectName = "ItemCount";
			count.Activate(workingSet);

			// With no ParentDataSetName set, the table sits in the working set under its
			// ResultingTableName.
			foreach(DataRow row in ((DataTable)workingSet.GetValue("Items")).Rows)
				Console.WriteLine("{0}\t{1}", row["Id"], row["Name"]);
			Console.WriteLine("Count: {0}", workingSet.GetValue("ItemCount"));
			return 0;
		}
	}
}
