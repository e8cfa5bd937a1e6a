/*
 * These xUnit tests cover four in-memory pieces. They check parsing of bracketed parameter tokens
 * and how DataTableEventController turns errors set in handlers into RowColumnException once a
 * flag is on. They also check how that exception builds its message, survives binary serialization
 * and reads a user response from XML, and where GetTableBuilderDataAgent puts the table it builds.
 * Each test builds its own table or WorkingSet, so no state carries over between them.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Sage.AOF;
using Xunit;

namespace Sage.Data.AOF.Tests
{
	public class InMemoryTests
	{
		/// <summary>
		/// Builds a fresh table on each call, so a row edited by one test never leaks into another;
		/// row 0 is apple/3 and row 1 is pear/5.
		/// </summary>
		static DataTable Items()
		{
			DataTable table = new DataTable("Items");
			table.Columns.Add("Name", typeof(string));
			table.Columns.Add("Qty", typeof(int));
			table.Rows.Add("apple", 3);
			table.Rows.Add("pear", 5);
			return table;
		}

		[Fact]
		public void ParameterConstructorFindsShortAndLongTokens()
		{
			// The short token gives only type and key, while the long one adds a source column and
			// a row version. In both, the last segment becomes the Hashtable key.
			const string text = "Call P [!Int32:MinId] [!String:Name:Original:ItemName]";
			Hashtable parameters = ParameterConstructor.GetParameters(text);
			Assert.Equal(2, parameters.Count);
			Assert.True(parameters.ContainsKey("MinId") && parameters.ContainsKey("ItemName"));

			ParameterInfo[] infos = ParameterConstructor.GetFullParameterDefinitions(text);
			Assert.Equal(DbType.Int32, infos[0].Type);
			// A token without a version segment gets DataRowVersion.Default.
			Assert.Equal(DataRowVersion.Default, infos[0].RowVersion);
			Assert.Equal("Name", infos[1].SourceColumn);
			Assert.Equal(DataRowVersion.Original, infos[1].RowVersion);
			// The token keeps the full bracketed text, including the brackets.
			Assert.Equal("[!String:Name:Original:ItemName]", infos[1].Token);
		}

		[Fact]
		public void ColumnHandlerRunsAndItsErrorThrowsOnlyWhenFlagged()
		{
			DataTable table = Items();
			DataTableEventController controller = new DataTableEventController(table);
			object proposed = null;
			// The handler sees the proposed value, and whatever column error it sets is what the
			// controller may later raise.
			controller.ColumnChangingHandlers("Qty").ColumnChangingOrChanged += (sender, e) =>
			{
				proposed = e.ProposedValue;
				if((int)e.ProposedValue < 0)
					e.Row.SetColumnError("Qty", "negative");
			};
			table.Rows[0]["Qty"] = 4;
			Assert.Equal(4, proposed);

			// With the flag off, an error set in the handler only marks the row and nothing is
			// thrown.
			table.Rows[0]["Qty"] = -1;
			Assert.True(table.Rows[0].HasErrors);
			table.Rows[0].ClearErrors();

			// Once this flag is set, the same handler error surfaces as an exception naming the
			// row index (1, pear) and the column.
			controller.MakeColumnErrorsExceptions = true;
			RowColumnException error = Assert.Throws<RowColumnException>(() => table.Rows[1]["Qty"] = -2);
			Assert.Equal("negative", error.Message);
			Assert.Equal(1, error.RowInError);
			Assert.Equal("Qty", error.BadColumnName);
		}

		[Fact]
		public void RowHandlerErrorThrowsOnlyWhenFlagged()
		{
			DataTable table = Items();
			DataTableEventController controller = new DataTableEventController(table);
			controller.RowChangingHandler().RowChangingOrChanged += (sender, e) =>
			{
				if(e.Action == DataRowAction.Add)
					e.Row.RowError = "no adds";
			};
			// With the row flag off, the added row at index 2 only carries its RowError.
			table.Rows.Add("plum", 7);
			Assert.True(table.Rows[2].HasErrors);

			controller.MakeRowErrorsExceptions = true;
			RowColumnException error = Assert.Throws<RowColumnException>(() => table.Rows.Add("fig", 1));
			Assert.Equal(DataRowAction.Add, error.Action);
			// The test checks only the start of the message.
			Assert.StartsWith("no adds", error.Message);
		}

		[Fact]
		public void UnknownColumnIsAnArgumentException()
		{
			DataTableEventController controller = new DataTableEventController(Items());
			ArgumentException e = Assert.Throws<ArgumentException>(() => controller.ColumnChangedHandlers("Price"));
			// The message is expected to begin with the formatted InvalidColumnErrorFormat text
			// for the missing column.
			Assert.StartsWith(Db.Text("InvalidColumnErrorFormat", "Price"), e.Message);
		}

		[Fact]
		public void RowColumnExceptionReportsTheRowAndItsErrors()
		{
			DataTable table = Items();
			DataRow row = table.Rows[1];
			row.RowError = "row is wrong";
			row.SetColumnError("Name", "name is wrong");
			RowColumnException e = new RowColumnException(row, DataRowAction.Change);
			// The row error comes first, then each column error, joined by CRLF.
			Assert.Equal("row is wrong\r\nname is wrong", e.Message);
			Assert.Equal(1, e.RowInError);

			// It crosses a serialization boundary with its message and index, without the row.
			BinaryFormatter formatter = new BinaryFormatter();
			MemoryStream stream = new MemoryStream();
			formatter.Serialize(stream, e);
			stream.Position = 0;
			RowColumnException copy = (RowColumnException)formatter.Deserialize(stream);
			Assert.Equal(e.Message, copy.Message);
			Assert.Equal(1, copy.RowInError);

			// This clears errors on the row the exception was built from, which is why the
			// original row reports none afterwards.
			e.ClearRowErrors();
			Assert.False(row.HasErrors);
		}

		[Fact]
		public void GetResponseReadsTheUserResponse()
		{
			const string xml = "<Responses><Success Id=\"row1\"><ReturnParam Name=\"UserResponse\">Stop</ReturnParam></Success></Responses>";
			// The Success element is matched by Id and its UserResponse parameter is read; XML
			// with no match gives NoResponse.
			Assert.Equal(RowColumnException.UserResponse.Stop, RowColumnException.GetResponse("row1", xml));
			Assert.Equal(RowColumnException.UserResponse.NoResponse, RowColumnException.GetResponse("row1", "<Responses />"));
		}

		/// <summary>
		/// Sets up an agent that builds an "Order" table with one initial row; an empty parent name
		/// targets the WorkingSet itself.
		/// </summary>
		static GetTableBuilderDataAgent Builder(string parent)
		{
			GetTableBuilderDataAgent agent = new GetTableBuilderDataAgent();
			agent.ResultingTableName = "Order";
			agent.ResultingTableColumns = new[] { new DataColumn("Name", typeof(string)), new DataColumn("Qty", typeof(int)) };
			agent.InitialRowColumnValues = new object[] { "apple", 2 };
			agent.ParentDataSetName = parent;
			return agent;
		}

		[Fact]
		public void TableBuilderPutsATableIntoTheWorkingSetOrItsParentSet()
		{
			WorkingSet ws = new WorkingSet();
			Builder("").Activate(ws);
			DataTable table = (DataTable)ws.GetValue("Order");
			Assert.Equal("apple", table.Rows[0]["Name"]);

			DataSet set = new DataSet("Orders");
			ws = new WorkingSet();
			ws.AddValue("Orders", set);
			Builder("Orders").Activate(ws);
			Assert.Equal(2, set.Tables["Order"].Rows[0]["Qty"]);
			// With a parent set named, the table goes into that DataSet and is not stored in the
			// WorkingSet under its own name.
			Assert.False(ws.Contains("Order"));
		}

		[Fact]
		public void TableBuilderWithAMissingParentSetChangesNothing()
		{
			WorkingSet ws = new WorkingSet();
			// A missing parent set throws ArgumentNullException and adds neither name to the
			// WorkingSet.
			Assert.Throws<ArgumentNullException>(() => Builder("Orders").Activate(ws));
			Assert.False(ws.Contains("Order") || ws.Contains("Orders"));
		}
	}
}
