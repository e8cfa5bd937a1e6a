using System;
using System.Resources;
using MySqlConnector;
using Sage.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sage.Data.AOF.Tests
{
	/// <summary>
	/// The test database: the items table, its procedures, and reads through a separate connection.
	/// </summary>
	static class Db
	{
		public static readonly string ConnectionString =
			Environment.GetEnvironmentVariable("AOF_TEST_CONNECTION")
			?? "Server=localhost;Database=aof_test;User ID=aof;Password=aof_pw;";

		static Db()
		{
			Execute("CREATE TABLE IF NOT EXISTS items (Id INT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Qty INT NOT NULL) ENGINE=InnoDB");
			foreach(string name in new[] { "ItemsFrom", "ItemsFrom_INSERT", "ItemsFrom_UPDATE", "ItemsFrom_DELETE", "ItemsNamed" })
				Execute("DROP PROCEDURE IF EXISTS " + name);
			Execute("CREATE PROCEDURE ItemsFrom(IN MinId INT) SELECT Id, Name, Qty FROM items WHERE Id >= MinId ORDER BY Id");
			Execute("CREATE PROCEDURE ItemsFrom_INSERT(IN Id INT, IN Name VARCHAR(50), IN Qty INT) INSERT INTO items (Id, Name, Qty) VALUES (Id, Name, Qty)");
			Execute("CREATE PROCEDURE ItemsFrom_UPDATE(IN Id INT, IN Name VARCHAR(50), IN Qty INT) UPDATE items SET items.Name = Name, items.Qty = Qty WHERE items.Id = Id");
			Execute("CREATE PROCEDURE ItemsFrom_DELETE(IN Id INT) DELETE FROM items WHERE items.Id = Id");
			Execute("CREATE PROCEDURE ItemsNamed(IN ItemName VARCHAR(50)) SELECT Id, Name, Qty FROM items WHERE Name = ItemName");
		}

		/// <summary>
		/// Items 1 apple 3, 2 pear 5, 3 plum 7.
		/// </summary>
		public static void Reset()
		{
			Execute("DELETE FROM items");
			string[] names = { "apple", "pear", "plum" };
			for(int i = 0; i < names.Length; i++)
				Execute("INSERT INTO items (Id, Name, Qty) VALUES (@id, @name, @qty)", i + 1, names[i], 2 * i + 3);
		}

		/// <summary>
		/// Runs the SQL on a connection of its own, with the values as @id, @name, @qty in order.
		/// </summary>
		public static object Execute(string sql, params object[] values)
		{
			using(MySqlConnection connection = new MySqlConnection(ConnectionString))
			{
				connection.Open();
				MySqlCommand command = new MySqlCommand(sql, connection);
				string[] names = { "@id", "@name", "@qty" };
				for(int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue(names[i], values[i]);
				return command.ExecuteScalar();
			}
		}

		public static string NameOf(int id)
		{
			return (string)Execute("SELECT Name FROM items WHERE Id = @id", id);
		}

		public static long Count()
		{
			return Convert.ToInt64(Execute("SELECT COUNT(*) FROM items"));
		}

		/// <summary>
		/// The library's message for a StringTable id.
		/// </summary>
		public static string Text(string id, params object[] args)
		{
			return string.Format(new ResourceManager("Sage.Data.AOF.StringTable", typeof(DataAccessor).Assembly).GetString(id), args);
		}
	}

	/// <summary>
	/// The caller's command group, named in Data/CommandMaps/TestCommands.xml.
	/// </summary>
	public class TestCommands : IDbCommands
	{
		public string Command(string commandName)
		{
			return commandName == "CountItems" ? "SELECT COUNT(*) FROM items" : null;
		}
	}

	/// <summary>
	/// The caller's exception handler, named in Data/Providers/TestProviders.xml.
	/// </summary>
	public class TestExceptionHandler : IReportErrorExceptionHandler
	{
	}
}
