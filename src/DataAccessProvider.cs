using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Threading;
using Sage.AOF;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Base for database providers. A provider either has no transaction (_transactionId is -1) and
	/// opens a new connection on each GetConnection call, or is bound to a pooled transaction and
	/// reuses that transaction's connection.
	/// </summary>
	public abstract class DataAccessProvider : IDataAccessProvider
	{
		/// <summary>
		/// -1 means no transaction. Any other value is a key into TransactionPool. It is set by
		/// Initialize(int) or a BeginTransaction overload and reset by commit or rollback.
		/// </summary>
		int _transactionId = -1;
		bool _fillSchemaInfo;
		string _connectionString = null;
		IConnectionInfo _connectionInfo = null;

		/// <summary>
		/// Deffinition of the RefreshData event
		/// </summary>
		public virtual event RefreshDataHandler RefreshData;

		/// <summary>
		/// Deffinition of the TableChanged event
		/// </summary>
		public virtual event DatabaseTableChangedHandler TableChanged;

		/// <summary>
		/// Indicates whether schema information is filled into the retrieved dataset
		/// </summary>
		public bool FillSchemaInfo
		{
			get { return _fillSchemaInfo; }
			set { _fillSchemaInfo = value; }
		}

		/// <summary>
		/// Sets the provider's connection string, which is used to create a connection, and any transaction connection.
		/// </summary>
		/// <param name="connectionString">connection string</param>
		internal void Initialize(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Sets the provider's transaction Id.  This information is used to identify any transaction pending on the
		/// current thread.
		/// </summary>
		/// <param name="transactionId">transaction Id</param>
		internal void Initialize(int transactionId)
		{
			_transactionId = transactionId;
		}

		/// <summary>
		/// Create database connection for the provider. Subclasses should override to create specific provider.
		/// </summary>
		/// <param name="connectionString">Connection string used to connect to the database</param>
		/// <returns>database connection</returns>
		protected abstract IDbConnection CreateConnection(string connectionString);

		/// <summary>
		/// Returns the database connection assigned to this provider, based on the provider's connection information.
		/// <para>If the provider has a current transaction, the transaction's connection will be returned. If there
		/// is no transaction present, a new connection based on the connection string is created.</para>
		/// </summary>
		/// <returns>database connection</returns>
		public IDbConnection GetConnection()
		{
			IDbConnection conn = null;
			if(HaveActiveTransaction())
			{
				// This is the same type-wide lock that ApplyTransactionToCommand takes, so pool
				// lookups from every provider instance are serialized.
				lock(typeof(DataAccessProvider))
				{
					if(TransactionPool.Contains(_transactionId))
					{
						TransactionInfo tInfo = TransactionPool.GetTransactionInfo(_transactionId);
						if(tInfo == null)
						{
							string msg = String.Format(Thread.CurrentThread.CurrentCulture,
								StringTable.GetString("FailedToRetrieveTransactionInfo"),
								_transactionId);
							throw new DataException(msg);
						}

						// Refreshed each time the transaction's connection is handed out.
						tInfo.LastAccessed = DateTime.Now;
						IDbTransaction tran = tInfo.Transaction;
						if(tran == null)
						{
							string msg = String.Format(Thread.CurrentThread.CurrentCulture,
								StringTable.GetString("NoTransactionFoundForID"),
								_transactionId);
							throw new DataException(msg);
						}

						conn = tran.Connection;
						if(conn == null)
						{
							string msg = String.Format(Thread.CurrentThread.CurrentCulture,
								StringTable.GetString("NullConnectionForTransaction"),
								_transactionId);
							throw new DataException(msg);
						}
					}
					else
					{
						string msg = String.Format(
							Thread.CurrentThread.CurrentCulture,
							StringTable.GetString("TransactionNotFoundErrorFormat"),
							_transactionId);
						throw new DataException(msg);
					}
				}
			}
			else
			{
				// Each call yields a new opened connection. Callers hand it back through
				// ReleaseConnection, which closes it only while no transaction is bound.
				conn = CreateConnection(_connectionString);
				if(conn.State != ConnectionState.Open)
				{
					conn.Open();
				}
			}//end else no active transaction

			return conn;
		}

		/// <summary>
		/// Text starting with "Call " (in any case) runs as a stored procedure named by the rest of
		/// the text; other text runs as given. Parameter values come only from what connection info
		/// supplies. Any pooled transaction is attached last.
		/// </summary>
		public void ApplyCommandInfo(IDbCommand command, string commandText)
		{
			ArgumentValidator.ValidateNonNullReference(command, "command", GetType().Name);
			ArgumentValidator.ValidateNonEmptyString(commandText, "CommandText", GetType().Name);

			// We assume all stored procedure calls are prefaced with "Call "
			bool storedProcedure = IsStoredProcedureCall(commandText);
			if(storedProcedure)
			{
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = PrepareStoredProcedureText(commandText);
			}
			else
			{
				command.CommandType = CommandType.Text;
				command.CommandText = commandText;
			}

			BuildParametersCollection(command, commandText, null);

			ApplyTransactionToCommand(command);
		}

		public void ApplyCommandInfo(IDbCommand command, string commandText, WorkingSet parameters)
		{
			ArgumentValidator.ValidateNonNullReference(command, "command", GetType().Name);
			ArgumentValidator.ValidateNonEmptyString(commandText, "commandText", GetType().Name);

			//If the exec is a stored procedure call, we'll need to strip off the "Call" from the
			//beginning and pass the parameters along to IDbDataAdapter.

			//If the exec is a text string, we need to "bind" (substitute) the parameters into the string

			// We assume all stored procedure calls are prefaced with "Call "
			bool storedProcedure = IsStoredProcedureCall(commandText);
			// Stored procedures take tokens as parameter objects. Plain text has each token
			// replaced by a marker inside the text.
			if(storedProcedure)
			{
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = PrepareStoredProcedureText(commandText);

				//For SP's, bind parameter markers to SP params (and .Add sets the value for us).
				BuildParametersCollection(command, commandText, parameters);
			}
			else
			{
				command.CommandType = CommandType.Text;
				command.CommandText = BindParametersToCommandText(command, commandText, parameters);
			}

			ApplyTransactionToCommand(command);
		}

		private void ApplyTransactionToCommand(IDbCommand command)
		{
			//If there is an active transaction for this provider instance, we need to apply it to the command
			lock(typeof(DataAccessProvider))
			{
				// Only an id still present in the pool attaches a transaction; otherwise the
				// command's transaction is left as it was.
				if(TransactionPool.Contains(_transactionId))
				{
					command.Transaction = TransactionPool.GetTransactionInfo(_transactionId).Transaction;
				}
			}
		}

		/// <summary>
		/// Create a database data adapter for the selection command passed on in and configures the data adapter for use.
		/// </summary>
		/// <param name="selectCommand">SELECT command for the dataset</param>
		/// <param name="buildUpdateCommands">Indicates whether update commands should be built</param>
		/// <returns>database data adapter for specific dataset</returns>
		public IDbDataAdapter GetDataAdapter(IDbCommand selectCommand, bool buildUpdateCommands)
		{
			ArgumentValidator.ValidateNonNullReference(selectCommand, "selectCommand", GetType().Name);

			//adapter used to create dataset from database
			IDbDataAdapter da = CreateDataAdapter(selectCommand);

			// Stored procedures get companion commands named by suffix: "GetCustomers" gives
			// "GetCustomers_UPDATE", "GetCustomers_INSERT" and "GetCustomers_DELETE". They are
			// created on the select command's connection, which must be set. BuildUpdateCommands
			// runs after they are assigned, so an override sees them.
			if(buildUpdateCommands)
			{
				// We have the commands to enlist in a transaction, we need a connection.  The select command has one
				// so we'll just use it. 
				if(selectCommand.CommandType == CommandType.StoredProcedure)
				{
					IDbCommand updateCommand = selectCommand.Connection.CreateCommand();
					updateCommand.CommandType = CommandType.StoredProcedure;
					updateCommand.CommandText =
						selectCommand.CommandText.TrimEnd() + "_UPDATE";

					da.UpdateCommand = updateCommand;

					IDbCommand insertCommand = selectCommand.Connection.CreateCommand();
					insertCommand.CommandType = CommandType.StoredProcedure;
					insertCommand.CommandText =
						selectCommand.CommandText.TrimEnd() + "_INSERT";

					da.InsertCommand = insertCommand;

					IDbCommand deleteCommand = selectCommand.Connection.CreateCommand();
					deleteCommand.CommandType = CommandType.StoredProcedure;
					deleteCommand.CommandText =
						selectCommand.CommandText.TrimEnd() + "_DELETE";

					da.DeleteCommand = deleteCommand;
				}

				//build the update commands if defined
				BuildUpdateCommands(da);
			}

			return da;
		}

		/// <summary>
		/// Returns a DataSet based on this provider.
		/// </summary>
		/// <param name="command">SELECT command</param>
		/// <returns>dataset</returns>
		public DataSet GetDataSet(IDbCommand command)
		{
			//Retrieve DataSet based on data adapter
			DataSet ds = FillDataSet(command);

			// Schema is applied to the already filled dataset through a second adapter. The base
			// FillSchema does nothing.
			if(_fillSchemaInfo)
			{
				IDataAdapter da = GetDataAdapter(command, false);
				FillSchema(ds, da);
			}

			return ds;
		}

		/// <summary>
		/// Determines whether the command text provided is actually a call to a database stored procedure.
		/// </summary>
		/// <param name="commandText">command text to check against</param>
		/// <returns>true or false determining whether commandText is a call to a stored procedure</returns>
		static bool IsStoredProcedureCall(string commandText)
		{
			// Case-insensitive test of the first five characters, so "CALL x" and "call x" both
			// match. Text shorter than "Call " never matches.
			return
				String.Compare(commandText, 0, "Call ", 0, 5, true, Thread.CurrentThread.CurrentCulture) == 0;
		}

		/// <summary>
		/// Remove the "Call" designation from the command text because we'll be creating a parameterized call to a stored
		/// procedure
		/// </summary>
		/// <param name="commandText">call command text</param>
		/// <returns>command text with "Call" removed from the beginning</returns>
		static string PrepareStoredProcedureText(string commandText)
		{
			//removes call from the command text
			string text = commandText.Remove(0, 5);

			// Drops the tokens after the procedure name. "Call GetCustomers [!Int32:id]" loses its
			// prefix to become "GetCustomers [!Int32:id]", then becomes "GetCustomers".
			int tokenIndex = text.IndexOf("[!");
			if(tokenIndex > 0)
				text = text.Substring(0, tokenIndex).TrimEnd();
			return text;
		}

		/// <summary>
		/// Gets a list of all of the parameters defined for the command.
		/// </summary>
		/// <param name="commandText">parameterized command to analyze</param>
		/// <returns>list of defined parameters</returns>
		internal static ParameterInfo[] GetDefinedParameters(string commandText)
		{
			// There are two token forms. "[!Int32:CustId:Original:id]" gives type Int32, source
			// column CustId, row version Original and name id. "[!String:name]" leaves source
			// column and row version empty. The long form is tried first. Names cannot contain ']'
			// or ':'.
			ParameterInfo[] aParams = null;
			//regex to match defined parameters
			//Match tokens in the form [!Type:Description] OR [!Type:SourceColumn:RowVersion:Description]
			Regex tokenRegex = new Regex(@"\[\!(?'type'\w+)\:(?'sourceColumn'\w+)\:(?'rowVersion'\w+)\:(?'name'[^\]\:]+)\]" +
				@"|\[\!(?'type'\w+)\:(?'name'[^\]\:]+)\]");

			//find all matches
			MatchCollection matchColl = tokenRegex.Matches(commandText);

			// No tokens yields an empty array, never null.
			aParams = new ParameterInfo[matchColl.Count];

			for(int i = 0; i < matchColl.Count; i++)
			{
				string token = matchColl[i].Value;
				string type = matchColl[i].Groups["type"].Value;
				string name = matchColl[i].Groups["name"].Value;
				string srcCol = matchColl[i].Groups["sourceColumn"].Value;
				string rowVer = matchColl[i].Groups["rowVersion"].Value;

				// Short-form tokens take DataRowVersion.Default.
				if(rowVer.Length == 0)
					rowVer = DataRowVersion.Default.ToString();

				// Type and row version are parsed ignoring case. A name that is not a DbType or
				// DataRowVersion member makes Enum.Parse throw.
				aParams[i] = new ParameterInfo(name, srcCol,
					(DataRowVersion)Enum.Parse(typeof(DataRowVersion), rowVer, true),
					(DbType)Enum.Parse(typeof(DbType), type, true), token);
			}

			return aParams;
		}

		/// <summary>
		/// Create the parameters required for this command text and its WorkingSet and fill those parameters with
		/// the WorkingSet information.
		/// </summary>
		/// <param name="command">command that will receive the parameters</param>
		/// <param name="commandText">command text to scan for parameters</param>
		/// <param name="parameters">WorkingSet to help fill out parameters</param>
		protected void BuildParametersCollection(IDbCommand command, string commandText, WorkingSet parameters)
		{
			ParameterInfo[] aParams = GetDefinedParameters(commandText);
			if(_connectionInfo != null)
			{
				// Connection info gets a working set to fill whenever the text has tokens, even if
				// the caller passed none. The new set stays local to this call.
				if(aParams.Length > 0 && parameters == null)
					parameters = new WorkingSet();

				_connectionInfo.ApplyParameters(parameters);
			}

			//build new parameter objects for parameters
			foreach(ParameterInfo pinfo in aParams)
			{
				// Values are looked up in order: first a working-set entry named like the token,
				// then the column of the Constants.ParameterRow row that matches the token's
				// source column. If neither applies, the value is left unset.
				IDbDataParameter param = command.CreateParameter();
				param.DbType = pinfo.Type;
				param.ParameterName = pinfo.Name;
				param.SourceColumn = pinfo.SourceColumn;
				param.SourceVersion = pinfo.RowVersion;

				//Set the parameter value.
				//First, check the WorkingSet object directly
				if(parameters != null && parameters.Contains(pinfo.Name))
					param.Value = parameters.GetValue(pinfo.Name);
				//Now check for ParameterName is equal to Constants.ParameterRow
				//Then parameter values are in DataTable
				else if(parameters != null && parameters.Contains(Constants.ParameterRow))
				{
					DataRow parameterRow = parameters.GetValue(Constants.ParameterRow) as DataRow;
					// A parameter row without the source column raises an error named after the
					// parameter.
					if(parameterRow.Table.Columns.Contains(pinfo.SourceColumn))
						param.Value = parameterRow[pinfo.SourceColumn];
					else
						throw new ArgumentException(param.ParameterName);
				}

				command.Parameters.Add(param);
			}
		}

		/// <summary>
		/// Binds the parameters and their current values to the command passed in, as command parameters.
		/// </summary>
		/// <remarks>This should never get called if the call is to a Stored Procedure, as SP's take parameters (whereas SQL Statements
		/// can have parameters bound to in the statement.)</remarks>
		/// <param name="command">database command</param>
		/// <param name="commandText">command text with parameter tokens to bind to</param>
		/// <param name="parameters">working set to bind from</param>
		/// <returns>The commandText with each parameter token replaced by its parameter marker.</returns>
		protected virtual string BindParametersToCommandText(IDbCommand command, string commandText, WorkingSet parameters)
		{
			string returnText = commandText;
			ParameterInfo[] definedParams = GetDefinedParameters(commandText);

			//for all defined parameters, set the value according to the managed provider: each token,
			//with the quotes around it if it has them, becomes the marker of a command parameter
			foreach(ParameterInfo pinfo in definedParams)
			{
				string marker = "@" + pinfo.Name;
				// The quoted form is replaced first, so "Name = '[!String:name]'" becomes "Name =
				// @name" rather than the string literal '@name'.
				returnText = returnText.Replace("'" + pinfo.Token + "'", marker).Replace(pinfo.Token, marker);
				// A name used by several tokens gets a single parameter, valued from its first
				// occurrence.
				if(!command.Parameters.Contains(marker))
				{
					IDbDataParameter param = command.CreateParameter();
					param.DbType = pinfo.Type;
					param.ParameterName = marker;
					// The working set must be non-null whenever the text holds tokens.
					param.Value = parameters.GetValue(pinfo.Name);
					command.Parameters.Add(param);
				}
			}

			return returnText;
		}

		/// <summary>
		/// Fill the data provider's dataset. Subclasses can override to create specific dataset. 
		/// </summary>
		/// <param name="command"></param>
		protected virtual DataSet FillDataSet(IDbCommand command)
		{
			//adapter used to create dataset from database
			IDataAdapter da = GetDataAdapter(command, false);
			DataSet ds = new DataSet();
			// Set before Fill so the filled tables compare and sort strings by the current
			// culture.
			ds.Locale = Thread.CurrentThread.CurrentCulture;
			da.Fill(ds);
			return ds;
		}

		/// <summary>
		/// Fills the provider's dataset's schema. Subclasses can override to customize dataset schema.
		/// </summary>
		/// <param name="dataset"></param>
		/// <param name="adapter"></param>
		protected virtual void FillSchema(DataSet dataset, IDataAdapter adapter)
		{
			//Subclasses can override to customize dataset schema.
		}

		/// <summary>
		/// Applies unique indices to the tables. Subclasses can override to customize the tables.
		/// </summary>
		/// <param name="table"></param>
		public virtual void ApplyUniqueIndexes(DataTable table)
		{
			//Subclasses can override to customize the tables.
		}

		/// <summary>
		/// Applies UTC DateTime property to the table. Subclasses can override to customize the tables.
		/// </summary>
		/// <param name="dataTable"></param>
		public virtual void ApplyUTCDateTimeProperty(DataTable dataTable)
		{
			//Subclasses can override to customize the tables.
		}

		/// <summary>
		/// Build the database specific update commands for the update adapter. Subclasses should
		/// override to build database specific update commands.
		/// </summary>
		/// <param name="adapter"></param>
		protected abstract void BuildUpdateCommands(IDbDataAdapter adapter);

		/// <summary>
		/// Create the database specific data adapter. Subclasses should override
		/// to create database specific data adapter.
		/// </summary>
		/// <param name="selectCommand">command used for selecting data</param>
		/// <returns>data adapter</returns>
		protected abstract IDbDataAdapter CreateDataAdapter(IDbCommand selectCommand);

		/// <summary>
		/// Begin a new database transaction which is thread bound. The new transaction will
		/// automatically use the supplied isolation level.
		/// </summary>
		/// <param name="isoLevel">transaction isolation level</param>
		/// <returns>a new transaction that uses the supplied isolation level</returns>
		public int BeginTransaction(IsolationLevel isoLevel)
		{
			// Checked first so that GetConnection returns a new connection rather than a pooled
			// one.
			ValidateNoActiveTransaction();
			IDbConnection connection = GetConnection();
			try
			{
				IDbTransaction dbTransaction = connection.BeginTransaction(isoLevel);
				TransactionInfo tInfo = new TransactionInfo(dbTransaction, this);

				// The id is stored only after the pool accepts the transaction. On any failure it
				// is still -1, so ReleaseConnection below closes the connection.
				_transactionId = TransactionPool.Add(tInfo);
			}
			catch
			{
				//no transaction holds the new connection yet, so it is closed here
				ReleaseConnection(connection);
				throw;
			}
			return _transactionId;
		}

		/// <summary>
		/// Begin a new transaction on this manager's connection. The new transaction will automatically use the default isolation
		/// level.
		/// </summary>
		public int BeginTransaction()
		{
			ValidateNoActiveTransaction();
			IDbConnection connection = GetConnection();
			try
			{
				IDbTransaction dbTransaction = connection.BeginTransaction();
				TransactionInfo tInfo = new TransactionInfo(dbTransaction, this);

				// Same ordering as the isolation-level overload.
				_transactionId = TransactionPool.Add(tInfo);
			}
			catch
			{
				//no transaction holds the new connection yet, so it is closed here
				ReleaseConnection(connection);
				throw;
			}
			return _transactionId;
		}

		/// <summary>
		/// Begin a new transaction on this manager's connection. The new transaction will use
		/// the default isolation level.
		/// </summary>
		/// <param name="timeout">default time allowed to exceed that will cause the transaction to be rolled back</param>
		/// <returns>unique ID of the new transaction in the Transaction manager's internal transaction pool</returns>
		public int BeginTransaction(int timeout)
		{
			ValidateNoActiveTransaction();
			IDbConnection connection = GetConnection();
			try
			{
				IDbTransaction dbTransaction = connection.BeginTransaction();
				// The timeout is stored with the transaction info; the isolation level is the
				// connection's default.
				TransactionInfo tInfo = new TransactionInfo(dbTransaction, this, timeout);

				_transactionId = TransactionPool.Add(tInfo);
			}
			catch
			{
				//no transaction holds the new connection yet, so it is closed here
				ReleaseConnection(connection);
				throw;
			}
			return _transactionId;
		}

		/// <summary>
		/// Commit all changes about this transaction from the database, and reset the transaction ID.
		/// </summary>
		public void CommitTransaction()
		{
			ValidateActiveTransaction();
			// Removed from the pool before committing, so no provider can look it up any more.
			IDbTransaction dbTransaction = TransactionPool.RemoveTransaction(_transactionId);
			IDbConnection conn = dbTransaction.Connection;
			try
			{
				// Reset before Commit so ReleaseConnection in the finally block sees no
				// transaction and closes the connection, even when Commit throws.
				_transactionId = -1;
				dbTransaction.Commit();
			}
			finally
			{
				ReleaseConnection(conn);
			}
		}

		/// <summary>
		/// Roll back all changes since this transaction last commited, and reset 
		/// the transaction ID.
		/// </summary>
		public void RollbackTransaction()
		{
			ValidateActiveTransaction();
			// Same order as CommitTransaction: remove from the pool, reset the id, then close the
			// connection in the finally block.
			IDbTransaction dbTransaction = TransactionPool.RemoveTransaction(_transactionId);
			IDbConnection conn = dbTransaction.Connection;
			try
			{
				_transactionId = -1;
				dbTransaction.Rollback();
			}
			finally
			{
				ReleaseConnection(conn);
			}
		}

		/// <summary>
		/// Hook method that derived classes can override to handle custom processing.
		/// </summary>
		public virtual void BeginUpdate(IDbConnection connection)
		{
		}

		/// <summary>
		/// Hook method that derived classes can override to handle custom processing.
		/// </summary>
		public virtual void EndUpdate(IDbConnection connection)
		{
		}

		/// <summary>
		/// Update the data provider's datatable only for the changed rows. Subclass can override
		/// with specific implementation.
		/// </summary>
		/// <param name="dataSet"></param>
		/// <param name="rowState"></param>
		/// <param name="adapter"></param>
		public virtual void Update(DataSet dataSet, DataViewRowState rowState, IDataAdapter adapter)
		{
			adapter.Update(dataSet);
		}

		/// <summary>
		/// Update the entire data table.
		/// </summary>
		/// <param name="dataSet"></param>
		/// <param name="adapter"></param>
		public virtual void Update(DataSet dataSet, IDataAdapter adapter)
		{
			adapter.Update(dataSet);
		}

		/// <summary>
		/// Set Connection Info.
		/// </summary>
		/// <param name="connectionInfo"></param>
		public void SetConnectionInfo(IConnectionInfo connectionInfo)
		{
			_connectionInfo = connectionInfo;
		}

		/// <summary>
		/// Indicates whether the provider has an active transaction running
		/// </summary>
		/// <returns>bool value of transaction Id not equal to -1</returns>
		protected bool HaveActiveTransaction()
		{
			return _transactionId != -1;
		}

		void ValidateNoActiveTransaction()
		{
			if(HaveActiveTransaction())
				throw new DataException(StringTable.GetString("TransactionAlreadyOpenError"));
		}

		void ValidateActiveTransaction()
		{
			if(!HaveActiveTransaction())
				throw new DataException(StringTable.GetString("NoActiveTransactionError"));
		}

		/// <summary>
		///  For Sub Classes to override if they need to customize the release
		/// </summary>
		/// <param name="connection">the connection to release</param>
		public virtual void ReleaseConnection(IDbConnection connection)
		{
			ArgumentValidator.ValidateNonNullReference(connection, "connection", GetType().Name);

			//If we're not in a transaction, close the connection we just created
			if(_transactionId == -1)
			{
				// While a transaction is bound, nothing happens here. Its connection stays open
				// until commit or rollback closes it.
				connection.Close();
				connection.Dispose();
			}
		}
	}
}
