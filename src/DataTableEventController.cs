using System;
using System.Collections;
using System.Data;
using System.Threading;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Encapsulates the changed and changing event listeners for a row change event.
	/// </summary>
	public sealed class RowChangeHandler
	{
		ArrayList _list;
		/// <summary>
		/// Adding and removing act directly on the shared list that the controller invokes, so a
		/// change takes effect at the next event.
		/// </summary>
		public event DataRowChangeEventHandler RowChangingOrChanged
		{
			add { _list.Add(value); }
			remove { _list.Remove(value); }
		}

		/// <summary>
		/// Initializes a new instance of the RowChangeHandler class
		/// </summary>
		/// <param name="theList">list of handlers</param>
		public RowChangeHandler(ArrayList theList)
		{
			this._list = theList;
		}

		/// <summary>
		/// Retrieve the list of registered handlers for this key
		/// </summary>
		/// <returns>list of registered handlers</returns>
		public ArrayList GetHandlers()
		{
			return _list;
		}
	}

	/// <summary>
	/// Encapsulates the changed and changing event listeners for a column change event.
	/// </summary>
	public sealed class ColumnChangeHandler
	{
		ArrayList _list;
		/// <summary>
		/// Every wrapper for one column shares a single list, so handlers added through any of them
		/// accumulate.
		/// </summary>
		public event DataColumnChangeEventHandler ColumnChangingOrChanged
		{
			add { _list.Add(value); }
			remove { _list.Remove(value); }
		}

		/// <summary>
		/// Initializes a new instance of the ColumnChangeHandler class.
		/// </summary>
		/// <param name="theList">List of delegates</param>
		public ColumnChangeHandler(ArrayList theList)
		{
			this._list = theList;
		}
	}

	/// <summary>
	/// Wrapper class around a DataTable which allows adding and removing of event handlers related to row changed, row changing, column changed and column changing.
	/// </summary>
	public sealed class DataTableEventController
	{
		/// <summary>
		/// Maps a column name to its list of handlers. Keys use the table's spelling of the name.
		/// </summary>
		readonly Hashtable _registeredChangedHandlers;
		readonly Hashtable _registeredChangingHandlers;
		readonly DataTable _table;

		/// <summary>
		/// Created on first request. Until then, row events invoke nothing.
		/// </summary>
		RowChangeHandler _rowChangingHandlers;
		RowChangeHandler _rowChangedHandlers;

		bool _makeColumnErrorsExceptions;
		bool _makeRowErrorsExceptions;

		/// <summary>
		/// Initializes a new instance of the DataTableEventController class. 
		/// </summary>
		/// <param name="table">Table that event controller will manage</param>
		public DataTableEventController(DataTable table)
		{
			ArgumentValidator.ValidateNonNullReference(table, "table", GetType().Name);

			this._table = table;
			_registeredChangingHandlers = new Hashtable();
			_registeredChangedHandlers = new Hashtable();

			// wire up to the data table so we can properly invoke event handlers that
			// are registered via the handler accessors
			_table.ColumnChanging += new DataColumnChangeEventHandler(OnColumnChanging);
			_table.ColumnChanged += new DataColumnChangeEventHandler(OnColumnChanged);
			_table.RowChanged += new DataRowChangeEventHandler(OnRowChanged);
			_table.RowChanging += new DataRowChangeEventHandler(OnRowChanging);
			// Deleting and deleted events reuse the row changing and row changed handler lists.
			_table.RowDeleting += new DataRowChangeEventHandler(OnRowChanging);
			_table.RowDeleted += new DataRowChangeEventHandler(OnRowChanged);
		}

		/// <summary>
		/// indicator that controls whether a ColumnError is thrown when an event handler causes the 
		/// RowError state to be true. 
		/// </summary>
		public bool MakeColumnErrorsExceptions
		{
			get { return _makeColumnErrorsExceptions; }
			set { _makeColumnErrorsExceptions = value; }
		}

		/// <summary>
		/// indicator that controls whether a RowError is thrown when an event handler causes the 
		/// RowError state to be true. 
		/// </summary>
		public bool MakeRowErrorsExceptions
		{
			get { return _makeRowErrorsExceptions; }
			set { _makeRowErrorsExceptions = value; }
		}

		/// <summary>
		/// Retrieves the list of column changing handlers for this column
		/// </summary>
		/// <param name="columnName">column name to retrieve the list for</param>
		/// <returns>list of changing handlers</returns>
		public ColumnChangeHandler ColumnChangingHandlers(string columnName)
		{
			ValidateColumn(columnName);
			// the handlers are found by the table's own spelling of the column name
			columnName = _table.Columns[columnName].ColumnName;
			// The table's column lookup ignores case but Hashtable keys do not. The normalized
			// name matches args.Column.ColumnName when events fire.
			ColumnChangeHandler ccHandler = null;
			if(_registeredChangingHandlers.Contains(columnName))
			{
				ccHandler = new ColumnChangeHandler((ArrayList)_registeredChangingHandlers[columnName]);
			}
			else
			{
				ArrayList list = new ArrayList();
				_registeredChangingHandlers.Add(columnName, list);
				ccHandler = new ColumnChangeHandler(list);
			}

			return ccHandler;
		}

		/// <summary>
		/// Retrieves the list of column changed handlers for this column
		/// </summary>
		/// <param name="columnName">column name to retrieve the list for</param>
		/// <returns>list of changed handlers</returns>
		public ColumnChangeHandler ColumnChangedHandlers(string columnName)
		{
			ValidateColumn(columnName);
			// the handlers are found by the table's own spelling of the column name
			columnName = _table.Columns[columnName].ColumnName;
			ColumnChangeHandler ccHandler = null;
			if(_registeredChangedHandlers.Contains(columnName))
			{
				ccHandler = new ColumnChangeHandler((ArrayList)_registeredChangedHandlers[columnName]);
			}
			else
			{
				ArrayList list = new ArrayList();
				_registeredChangedHandlers.Add(columnName, list);
				ccHandler = new ColumnChangeHandler(list);
			}

			return ccHandler;
		}

		/// <summary>
		/// retrieves the list of row changed handlers
		/// </summary>
		/// <returns></returns>
		public RowChangeHandler RowChangedHandler()
		{
			if(_rowChangedHandlers == null)
			{
				ArrayList list = new ArrayList();
				_rowChangedHandlers = new RowChangeHandler(list);
			}

			return _rowChangedHandlers;
		}

		/// <summary>
		/// retrieves the list of row changing handlers
		/// </summary>
		/// <returns></returns>
		public RowChangeHandler RowChangingHandler()
		{
			if(_rowChangingHandlers == null)
			{
				ArrayList list = new ArrayList();
				_rowChangingHandlers = new RowChangeHandler(list);
			}

			return _rowChangingHandlers;
		}

		/// <summary>
		/// OnColumnChanging is called by the DataTable when a column value is changing.  
		/// All event handlers registered as column changing handlers are invoked by this method.
		/// </summary>
		/// <param name="sender">Event sender object</param>
		/// <param name="args">Data that is passed along event</param>
		void OnColumnChanging(object sender, DataColumnChangeEventArgs args)
		{
			InvokeHandlers(_registeredChangingHandlers, sender, args);
		}

		/// <summary>
		/// OnColumnChanged is called by the DataTable after a column value has changed. 
		/// All event handlers registered as column changed handlers are invoked by this method.
		/// </summary>
		/// <param name="sender">Event sender object</param>
		/// <param name="args">Data that is passed along event</param>
		void OnColumnChanged(object sender, DataColumnChangeEventArgs args)
		{
			InvokeHandlers(_registeredChangedHandlers, sender, args);
		}

		/// <summary>
		/// OnRowChanged is called by the DataTable after a row has been changed or deleted. 
		/// All event handlers registered as row changed handlers are invoked by this method.
		/// </summary>
		/// <param name="sender">Event sender object</param>
		/// <param name="e">Data that is passed along event</param>
		void OnRowChanged(object sender, DataRowChangeEventArgs e)
		{
			InvokeHandlers(_rowChangedHandlers, sender, e);
		}

		/// <summary>
		/// OnRowChanging is called by the DataTable when a row is being changed or deleted. 
		/// All event handlers registered as row changing handlers are invoked by this method.
		/// </summary>
		/// <param name="sender">Event sender object</param>
		/// <param name="e">Data that is passed along event</param>
		void OnRowChanging(object sender, DataRowChangeEventArgs e)
		{
			InvokeHandlers(_rowChangingHandlers, sender, e);
		}

		/// <summary>
		/// Invoke all the event handlers for the specified row change event handler list.
		/// </summary>
		/// <param name="handlerSet">row change event</param>
		/// <param name="sender">Event sender object</param>
		/// <param name="args">Data that is passed along event</param>
		void InvokeHandlers(RowChangeHandler handlerSet, object sender, DataRowChangeEventArgs args)
		{
			if(handlerSet != null)
			{
				object[] parameters = new object[]
				{
					sender, args
				};
				// The row is checked after each handler. With MakeRowErrorsExceptions set, the
				// first error stops the remaining handlers. Handlers must not add or remove
				// handlers in this list while it runs, since changing an ArrayList during
				// enumeration throws.
				foreach(DataRowChangeEventHandler handler in handlerSet.GetHandlers())
				{
					// DynamicInvoke wraps an exception thrown by the handler in
					// TargetInvocationException.
					handler.DynamicInvoke(parameters);
					if(args.Row.HasErrors)
					{
						if(this.MakeRowErrorsExceptions)
						{
							throw new RowColumnException(args.Row, args.Action);
						}
					}
				}
			}
		}

		/// <summary>
		/// Invoke all the event handlers for the specified column change event handler list.
		/// </summary>
		/// <param name="handlers">column change event</param>
		/// <param name="sender">Event sender object</param>
		/// <param name="args">Data that is passed along event</param>
		void InvokeHandlers(Hashtable handlers, object sender, DataColumnChangeEventArgs args)
		{
			if(handlers.Contains(args.Column.ColumnName))
			{
				object[] parameters = new object[]
				{
					sender, args
				};
				// Same rules as for rows. Column errors are reported with DataRowAction.Nothing.
				foreach(DataColumnChangeEventHandler handler in (ArrayList)handlers[args.Column.ColumnName])
				{
					handler.DynamicInvoke(parameters);
					if(args.Row.HasErrors)
					{
						if(this.MakeColumnErrorsExceptions)
						{
							throw new RowColumnException(args.Row, DataRowAction.Nothing);
						}
					}
				}
			}
		}

		/// <summary>
		/// Validates that a column name can be found in the DataTable
		/// </summary>
		/// <param name="columnName">name of a column</param>
		void ValidateColumn(string columnName)
		{
			ArgumentValidator.ValidateNonEmptyString(columnName, "columnName", "DataTableEventManager");

			if(!_table.Columns.Contains(columnName))
			{
				string message = String.Format(Thread.CurrentThread.CurrentCulture,
					StringTable.GetString("InvalidColumnErrorFormat"), columnName);
				// Logged before throwing.
				EventLogger.WriteMessage(GetType().Name, message, MessageType.Error);
				throw new ArgumentException(message, "columnName");
			}
		}
	}
}
