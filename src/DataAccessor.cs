using Sage.AOF;
using Sage.Diagnostics;
using System;
using System.Collections;
using System.Data;
using System.Threading;

namespace Sage.Data.AOF
{
    public class DataAccessor
    {
        /// <summary>
        /// This sentinel marks an instance that is not bound to a transaction. The
        /// connection-string constructors leave _transactionId at this value, so any real
        /// transaction id must differ from -1.
        /// </summary>
        const int _invalidTransaction = -1;

        readonly string _dbType; 
        readonly string _connectionString;
        /// <summary>
        /// The value is fixed at construction, so an instance is either always or never in a
        /// transaction; it cannot switch between the two.
        /// </summary>
        readonly int _transactionId = _invalidTransaction;

        private IDbCommandsFactory _commandFactory;
        private IDataAccessProvider _dataAccessProvider;
        private Hashtable _readerConnections;

        /// <summary>
        /// Commands resolve against the raw group unless a constructor or the setter overrides it.
        /// The setter does no validation, so it can be given null or an empty string, and the
        /// Get/Execute overloads will then throw from ArgumentValidator.
        /// </summary>
        private string _defaultCommandGroup = RawCommandsGroup;
        private IConnectionInfo _connectionInfo;

        /// <summary>
        ///  Should not be called directly.
        /// </summary>
        /// <param name="dbType">Database type</param>
        private DataAccessor(string dbType)
        {
            ArgumentValidator.ValidateNonEmptyString(dbType, "dbType", GetType().Name);
            _dbType = dbType;
        }

        /// <summary>
        /// Uses the database type provided and opens a connection with the database.
        /// </summary>
        /// <param name="dbType">Database type</param>
        /// <param name="connectionString">Database connection string</param>
        /// <example>Use a DataAccessor instance to create a DataSet from a OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataSet dataResult = data.GetDataSet("GetCustomersByCountry");
        /// </code>
        /// </example>
        public DataAccessor(string dbType, string connectionString)
            : this(dbType)
        {
            ArgumentValidator.ValidateNonEmptyString(connectionString, "connectionString", GetType().Name);
            _connectionString = connectionString;
        }

        /// <summary>
        /// Accepts a default command group for all the Commands to use, just like the one
        /// above but allows the caller to set and default CommandGroup.
        /// Allowing this takes a minor burden off the caller as an overload can change this
        /// behavior.
        /// </summary>
        /// <param name="dbType">Database type</param>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="defaultCommandGroup">Default command group</param>
        public DataAccessor(string dbType, string connectionString, string defaultCommandGroup)
            : this(dbType, connectionString)
        {
            ArgumentValidator.ValidateNonEmptyString(defaultCommandGroup, "defaultCommandGroup", GetType().Name);
            _defaultCommandGroup = defaultCommandGroup;
        }

        /// <summary>
        /// Creates a DataAccessor object tied to a specific transaction Id.
        /// When processing within a transaction you might make calls to more than one method.
        /// Rather than passing the transactionId in all the calls, this constructor using
        /// the transaction Id returned by BeginTransaction call.
        /// </summary>
        /// <param name="dbType">Database type</param>
        /// <param name="transactionId">Transaction unique identification</param>
        public DataAccessor(string dbType, int transactionId)
            : this(dbType)
        {
            _transactionId = transactionId;
        }
        /// <summary>
        /// Creates a DataAccessor with a specific dbtype and associated transaction Id.
        /// When processing within a transaction you might make calls to more than one method.
        /// Rather than passing the transactionId in all the calls, this constructor using
        /// the transaction Id returned by the BeginTransaction call.
        /// Allowing this takes a minor burden off the caller as an overload can change this
        /// behavior.
        /// </summary>
        /// <param name="dbType">Database type</param>
        /// <param name="transactionId">Transaction unique identification</param>
        /// <param name="defaultCommandGroup">Default command group</param>
        public DataAccessor(string dbType, int transactionId, string defaultCommandGroup)
            : this(dbType, transactionId)
        {
            ArgumentValidator.ValidateNonEmptyString(defaultCommandGroup, "defaultCommandGroup", GetType().Name);
            _defaultCommandGroup = defaultCommandGroup;
        }

        /// <summary>
        /// Constructor for DataAccess that uses connection info for connection info and dbtype.
        /// </summary>
        /// <param name="connectionInfo"><see cref="IConnectionInfo"/> implementation.</param>
        public DataAccessor(IConnectionInfo connectionInfo)
            : this(connectionInfo.DBType, connectionInfo.ConnectionString)
        {
            _connectionInfo = connectionInfo;
        }

        /// <summary>
        /// Creates a DataAccessor with a specific connection info and defaultCommandGroup.
        /// Allowing this takes a minor burden off the caller as an overload can change this
        /// behavior.
        /// </summary>
        /// <param name="connectionInfo"><see cref="IConnectionInfo"/> implementation.</param>
        /// <param name="defaultCommandGroup">Default command group</param>
        public DataAccessor(IConnectionInfo connectionInfo, string defaultCommandGroup)
            : this(connectionInfo.DBType, connectionInfo.ConnectionString, defaultCommandGroup)
        {
            _connectionInfo = connectionInfo;
        }

        /// <summary>
        /// Creates a DataAccessor object tied to a specific transaction Id.
        /// When processing within a transaction you might make calls to more than one method.
        /// Rather than passing the transactionId in all the calls, this constructor using
        /// the transaction Id returned by BeginTransaction call.
        /// </summary>
        /// <param name="connectionInfo"><see cref="IConnectionInfo"/> implementation.</param>
        /// <param name="transactionId">Transaction unique identification</param>
        public DataAccessor(IConnectionInfo connectionInfo, int transactionId)
            : this(connectionInfo.DBType, transactionId)
        {
            _connectionInfo = connectionInfo;
        }

        /// <summary>
        /// Creates a DataAccessor object tied to a specific transaction Id.
        /// When processing within a transaction you might make calls to more than one method.
        /// Rather than passing the transactionId in all the calls, this constructor using
        /// the transaction Id returned by BeginTransaction call.
        /// Allowing this takes a minor burden off the caller as an overload can change this
        /// behavior.
        /// </summary>
        /// <param name="connectionInfo"><see cref="IConnectionInfo"/> implementation.</param>
        /// <param name="transactionId">Transaction unique identification</param>
        /// <param name="defaultCommandGroup">Default command group</param>
        public DataAccessor(IConnectionInfo connectionInfo, int transactionId, string defaultCommandGroup)
            : this(connectionInfo.DBType, transactionId, defaultCommandGroup)
        {
            _connectionInfo = connectionInfo;
        }


        // Used for exposing default command group for those instances where we don't want to rely on constructors
        /// <summary>
        /// Database Commands default CommandGroup name.
        /// </summary>
        public string DefaultCommandGroup
        {
            get
            {
                return _defaultCommandGroup;
            }
            set
            {
                _defaultCommandGroup = value;
            }
        }

        /// <summary>
        /// Commands group where unnamed SQL Commands are kept.
        /// </summary>
        public static string RawCommandsGroup
        {
            get { return DbCommandFactory._rawcommandGroup; }
        }
        /// <summary>
        /// Database provider instance.
        /// </summary>
        public IDataAccessProvider Provider
        {
            get
            {
                // The provider is created lazily, once per instance. The transaction id, if one
                // was set, takes precedence over the connection string: the transaction
                // constructors never set _connectionString, so it stays null for them.
                if (_dataAccessProvider == null)
                {
                    if (_transactionId == _invalidTransaction)
                    {
                        _dataAccessProvider = DbProviders.Provider(_dbType, _connectionString);
                    }
                    else
                    {
                        _dataAccessProvider = DbProviders.Provider(_dbType, _transactionId);
                    }
                    // Instances built from a dbType string have a null _connectionInfo, and that
                    // null is passed on unchanged.
                    _dataAccessProvider.SetConnectionInfo(_connectionInfo);
                }
                return _dataAccessProvider;
            }
        }

        /// <summary>
        /// Used by both OBD and VirtualOBD to determine if this instance of
        /// DataAccessor is bound by a transaction.
        /// </summary>
        public bool InTransaction
        {
            get { return _transactionId != _invalidTransaction; }
        }


        /// <summary>
        /// This test can also be used to warm up the connection pool.
        /// </summary>
        public void TestConnection()
        {
            try
            {
                // Borrowing and immediately releasing a connection proves the connection string
                // and database are reachable without running any command.
                IDbConnection conn = Provider.GetConnection();
                Provider.ReleaseConnection(conn);
            }
            catch (Exception e)
            {
                // The handler is attached before rethrowing; the bare throw keeps the original
                // stack trace. Every public method follows this same pattern.
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Begins a transaction.
        /// </summary>
        /// <remarks>Upon a success, BeginTransaction will return the unique transaction Id.
        /// This number can later be fed into the transaction specific constructor
        /// (the one that expects a tranactionId in addition to the dbtype
        /// string).</remarks>
        /// <param name="isoLevel">Isolation level for the transaction.</param>
        /// <returns>Transaction Unique Id.</returns>
        public int BeginTransaction(IsolationLevel isoLevel)
        {
            try
            {
                // The returned id is meant to be passed to the transaction-id constructors so that
                // later DataAccessor instances share this transaction.
                return Provider.BeginTransaction(isoLevel);
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Begins a transaction.
        /// </summary>
        /// <remarks>Upon a success, BeginTransaction will return the unique transaction Id.
        /// This number can later be fed into the transaction specific constructor
        /// (the one that expects a transactionId in addition 
        /// to the dbtype string).</remarks>
        /// <param name="timeout">Timeout in seconds.</param>
        /// <returns>Transaction Unique Id.</returns>
        public int BeginTransaction(int timeout)
        {
            try
            {
                return Provider.BeginTransaction(timeout);
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Begins a transaction using default timeout.
        /// </summary>
        /// <returns>Transaction Unique Id</returns>
        public int BeginTransaction()
        {
            try
            {
                return Provider.BeginTransaction();
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Commits an already started transaction.
        /// </summary>
        public void CommitTransaction()
        {
            try
            {
                Provider.CommitTransaction();
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Rollback an already started transaction.
        /// </summary>
        public void RollbackTransaction()
        {
            try
            {
                Provider.RollbackTransaction();
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        public void ApplyUniqueIndexes(DataTable dataTable)
        {
            try
            {
                Provider.ApplyUniqueIndexes(dataTable);
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        public void ApplyUTCDateTimeProperty(DataTable dataTable)
        {
            try
            {
                Provider.ApplyUTCDateTimeProperty(dataTable);
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        #region public templated Get Command Methods

        /// <summary>
        /// Returns a DataSet from a particular Command.
        /// This is the typical Get method for returning  n number of DataTables from
        /// an already registered OBD Command.
        /// </summary>
        /// <param name="commandGroup">Command family name.  Example: "HR_Dbname"</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        /// <returns><see cref="DataSet">DataSet</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataSet of a OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataSet dataResult = data.GetDataSet(DataAccessor.RawCommandsGroup, "GetCustomersByCountry", null);
        /// </code>
        /// </example>
        public DataSet GetDataSet(string commandGroup, string commandName, WorkingSet workingSet)
        {
            try
            {
                ArgumentValidator.ValidateNonEmptyString(commandGroup, "commandGroup", GetType().Name);
                ArgumentValidator.ValidateNonEmptyString(commandName, "commandName", GetType().Name);

                // The connection is borrowed from the provider and must be handed back through
                // ReleaseConnection in the finally below, even if command setup or execution
                // throws.
                IDbConnection conn = Provider.GetConnection();
                DataSet retVal = null;
                try
                {
                    IDbCommand command = conn.CreateCommand();
                    // A null working set selects the overload that applies no parameter values.
                    if (workingSet == null)
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName));
                    }
                    else
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName), workingSet);
                    }
                    retVal = Provider.GetDataSet(command);
                }
                finally
                {
                    Provider.ReleaseConnection(conn);
                }
                return retVal;
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// This is the typical Get method for returning 
        /// <see cref="DataSet">n number of DataTables</see> from  an already registered OBD Command.
        /// </summary>
        /// <param name="commandGroup">Command family name.  Example: "HR_Dbname"</param>
        /// <param name="commandName">Command registered name.</param>
        /// <returns><see cref="DataSet">DataSet</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataSet of a OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataSet dataResult = data.GetDataSet(DataAccessor.RawCommandsGroup, "GetCustomersByCountry");
        /// </code>
        /// </example>
        public DataSet GetDataSet(string commandGroup, string commandName)
        {
            return GetDataSet(commandGroup, commandName, null);
        }

        /// <summary>
        /// This is the typical Get method for returning 
        /// <see cref="DataSet">n number of DataTables</see> from  an already registered OBD Command.
        /// It refers to the default command group.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <returns><see cref="DataSet">DataSet</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataSet of a OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataSet dataResult = data.GetDataSet("GetCustomersByCountry");
        /// </code>
        /// </example>
        public DataSet GetDataSet(string commandName)
        {
            return GetDataSet(_defaultCommandGroup, commandName, null);
        }

        /// <summary>
        /// This is the typical Get method for returning 
        /// <see cref="DataSet">n number of DataTables</see> from  an already registered OBD Command.
        /// It refers to the default command group.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        /// <returns><see cref="DataSet">DataSet</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataSet of a OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataSet dataResult = data.GetDataSet("GetCustomersByCountry", null);
        /// </code>
        /// </example>
        public DataSet GetDataSet(string commandName, WorkingSet workingSet)
        {
            return GetDataSet(_defaultCommandGroup, commandName, workingSet);
        }

        /// <summary>
        /// Returns first DataTable within a DataSet.
        /// </summary>
        /// <param name="commandGroup">Command family name.  Example: "HR_Dbname"</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        /// <returns><see cref="DataTable">DataTable</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataTable from an OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataTable dataResult = data.GetDataTable(DataAccessor.RawCommandsGroup, "GetCustomersByCountry", null);
        /// </code>
        /// </example>
        public DataTable GetDataTable(string commandGroup, string commandName, WorkingSet workingSet)
        {
            DataSet dataSet = GetDataSet(commandGroup, commandName, workingSet);
            // Exactly one table is required; zero tables or several tables both throw. This
            // guarantees that Tables[0] exists.
            ValidateSingleDataTable(dataSet);
            return dataSet.Tables[0];
        }

        /// <summary>
        /// Returns first DataTable within 
        /// <see cref="DataSet">n number of DataTables</see> from  an already registered OBD Command.
        /// </summary>
        /// <param name="commandGroup">Command family name.  Example: "HR_Dbname"</param>
        /// <param name="commandName">Command registered name.</param>
        /// <returns><see cref="DataTable">DataTable</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataTable from an OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataTable dataResult = data.GetDataTable(DataAccessor.RawCommandsGroup, "GetCustomersByCountry");
        /// </code>
        /// </example>
        public DataTable GetDataTable(string commandGroup, string commandName)
        {
            return GetDataTable(commandGroup, commandName, null);
        }

        /// <summary>
        /// Returns first DataTable within a DataSet.  Use this method when you want to refer to
        /// the default commandgroup, which is the raw commands group by default or you've already set that
        /// to a specific commandGroup.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <returns><see cref="DataTable">DataTable</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataTable from an OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataTable dataResult = data.GetDataTable("GetCustomersByCountry");
        /// </code>
        /// </example>
        public DataTable GetDataTable(string commandName)
        {
            return GetDataTable(_defaultCommandGroup, commandName, null);
        }

        /// <summary>
        /// Returns first DataTable within a DataSet.  Use this method when you want to refer to
        /// the default commandgroup, which is the raw commands group by default or you've already set that
        /// to a specific commandGroup.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        /// <returns><see cref="DataTable">DataTable</see> object.</returns>
        /// <example>
        /// [C#] Creates a DataTable from an OBD command.
        /// <code>
        /// DataAccessor data = new DataAccessor(dbType, "DSN=OleDbSample;LogonUser=ADMIN;LogonPassword=;");
        /// DataTable dataResult = data.GetDataTable("GetCustomersByCountry", null);
        /// </code>
        /// </example>
        public DataTable GetDataTable(string commandName, WorkingSet workingSet)
        {
            return GetDataTable(_defaultCommandGroup, commandName, workingSet);
        }

        #endregion

        #region Update and Delete Methods
        
        /// <summary>
        /// Deletes a row from database.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        public void DeleteFromDataTable(string commandGroup, string commandName, WorkingSet workingSet)
        {
            // The delete is performed simply by running the registered command; any result it
            // returns is discarded.
            GetDataSet(commandGroup, commandName, workingSet);
        }

        /// <summary>
        /// Deletes a row from database.  Uses default commandgroup.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        public void DeleteFromDataTable(string commandName, WorkingSet workingSet)
        {
            DeleteFromDataTable(_defaultCommandGroup, commandName, workingSet);
        }

        /// <summary>
        /// Updates database from <see cref="DataTable">dataTable</see>.
        /// </summary>
        /// <param name="commandGroup">Command family name.  Example: "HR_Dbname"</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="dataTable"><see cref="DataTable">DataTable</see> object containing modifications.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        public void UpdateFromDataTable(string commandGroup, string commandName, DataTable dataTable, WorkingSet workingSet)
        {
            try
            {
                ArgumentValidator.ValidateNonEmptyString(commandGroup, "commandGroup", GetType().Name);
                ArgumentValidator.ValidateNonEmptyString(commandName, "commandName", GetType().Name);
                ArgumentValidator.ValidateNonNullReference(dataTable, "dataTable", GetType().Name);

                IDbConnection conn = Provider.GetConnection();
                IDbCommand command = conn.CreateCommand();

                try
                {
                    if (workingSet == null)
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName));
                    }
                    else
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName), workingSet);
                    }

                    // The adapter here is requested with true, while the hashtable overload asks
                    // for false; the provider decides what that flag means.
                    IDbDataAdapter dataAdapter = Provider.GetDataAdapter(command, true);

                    // Extend in the case of BQL/OSQLDataAdapter
                    if (dataAdapter is IDataAdapterExtensions)
                    {
                        ((IDataAdapterExtensions)dataAdapter).SetWorkingSet(workingSet);
                    }

                    // A filled adapter writes to the source table "Table" by default. The mapping
                    // routes it to the caller's table name so the update finds the rows. A table
                    // that is already named "Table" needs no mapping, and adding a duplicate
                    // mapping would throw.
                    if (dataTable.TableName != "Table")
                    {
                        dataAdapter.TableMappings.Add("Table", dataTable.TableName);
                    }

                    // DataAdapter updates work on a DataSet, so a standalone table is wrapped in a
                    // temporary one. A DataTable can belong to only one DataSet, so it has to be
                    // removed afterwards, which restores its DataSet to null for the caller.
                    if (dataTable.DataSet == null)
                    {
                        try
                        {
                            // BeginUpdate and EndUpdate bracket the write on the same connection.
                            // The finally guarantees EndUpdate runs even when Update throws.
                            Provider.BeginUpdate(conn);
                            DataSet tempDataSet = new DataSet();
                            // The temporary set takes the thread's culture so that the table's
                            // locale-sensitive comparisons stay consistent once the table is
                            // added.
                            tempDataSet.Locale = Thread.CurrentThread.CurrentCulture;
                            tempDataSet.Tables.Add(dataTable);
                            Provider.Update(tempDataSet, dataAdapter);
                        }
                        finally
                        {
                            Provider.EndUpdate(conn);
                            // The table leaves the temporary DataSet here, also when Update threw.
                            if (dataTable.DataSet != null)
                            {
                                dataTable.DataSet.Tables.Remove(dataTable);
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            Provider.BeginUpdate(conn);
                            // The whole owning DataSet is passed to the adapter, and the table
                            // mapping selects which table in it is written.
                            Provider.Update(dataTable.DataSet, dataAdapter);
                        }
                        finally
                        {
                            Provider.EndUpdate(conn);

                            // Remove the workingSet after use.
                            if (dataAdapter is IDataAdapterExtensions)
                            {
                                ((IDataAdapterExtensions)dataAdapter).SetWorkingSet(null);
                            }
                        }
                    }
                }
                finally
                {
                    Provider.ReleaseConnection(conn);
                }
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Updates database from <see cref="DataTable">dataTable</see>.
        /// It enables to pass a hashtable containing Sql commands to do the 
        /// update, insert and delete.
        /// </summary>
        /// <param name="updateCmdSet"><see cref="Hashtable">Hashtable</see> object with Sql commands.</param>
        /// <param name="dataTable"><see cref="DataTable">DataTable</see> object containing modifications.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        public void UpdateFromDataTable(Hashtable updateCmdSet, DataTable dataTable, WorkingSet workingSet)
        {
            UpdateFromDataTable(updateCmdSet, dataTable, workingSet, DataViewRowState.CurrentRows);
        }
        
        public void UpdateFromDataTable(Hashtable updateCmdSet, DataTable dataTable, WorkingSet workingSet, DataViewRowState rowState)
        {
            try
            {
                ArgumentValidator.ValidateNonNullReference(dataTable, "dataTable", GetType().Name);
                // At least one of SelectCmd, InsertCmd, UpdateCmd or DeleteCmd must be present.
                // Other keys are ignored, and the values must be SQL strings or the casts below
                // throw.
                VerifyValidCommandSet(updateCmdSet);

                IDbConnection conn = Provider.GetConnection();
                try
                {
                    IDbCommand command = conn.CreateCommand();
                    // Without a SelectCmd, the adapter is built around an empty command that has
                    // only been created on this connection.
                    if (updateCmdSet.Contains("SelectCmd"))
                    {
                        ApplySQLCommandTextToCommand(command, (string)updateCmdSet["SelectCmd"], workingSet);
                    }

                    IDbDataAdapter dataAdapter = Provider.GetDataAdapter(command, false);
                    if (updateCmdSet.Contains("InsertCmd"))
                    {
                        // Each action gets its own command on the same connection, so the insert,
                        // update and delete statements all run where BeginUpdate was called.
                        command = conn.CreateCommand();
                        // The SQL text itself is used as the command name in the raw group; the
                        // same working set supplies the parameters for every statement.
                        ApplySQLCommandTextToCommand(command, (string)updateCmdSet["InsertCmd"], workingSet);
                        dataAdapter.InsertCommand = command;
                    }
                    if (updateCmdSet.Contains("UpdateCmd"))
                    {
                        command = conn.CreateCommand();
                        ApplySQLCommandTextToCommand(command, (string)updateCmdSet["UpdateCmd"], workingSet);
                        dataAdapter.UpdateCommand = command;
                    }
                    if (updateCmdSet.Contains("DeleteCmd"))
                    {
                        command = conn.CreateCommand();
                        ApplySQLCommandTextToCommand(command, (string)updateCmdSet["DeleteCmd"], workingSet);
                        dataAdapter.DeleteCommand = command;
                    }

                    // Extend in the case of BQL/OSQLDataAdapter
                    if (dataAdapter is IDataAdapterExtensions)
                    {
                        ((IDataAdapterExtensions)dataAdapter).SetWorkingSet(workingSet);
                    }

                    if (dataTable.TableName != "Table")
                    {
                        dataAdapter.TableMappings.Add("Table", dataTable.TableName);
                    }

                    if (dataTable.DataSet == null)
                    {
                        try
                        {
                            Provider.BeginUpdate(conn);
                            DataSet tempDataSet = new DataSet();
                            tempDataSet.Locale = Thread.CurrentThread.CurrentCulture;
                            tempDataSet.Tables.Add(dataTable);
                            // Only rows matching rowState are written. The default overload passes
                            // CurrentRows.
                            Provider.Update(tempDataSet, rowState, dataAdapter);
                        }
                        finally
                        {
                            Provider.EndUpdate(conn);
                            // The table leaves the temporary DataSet here, also when Update threw.
                            if (dataTable.DataSet != null)
                            {
                                dataTable.DataSet.Tables.Remove(dataTable);
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            Provider.BeginUpdate(conn);
                            Provider.Update(dataTable.DataSet, rowState, dataAdapter);
                        }
                        finally
                        {
                            Provider.EndUpdate(conn);

                            // Remove the workingSet after use.
                            if (dataAdapter is IDataAdapterExtensions)
                            {
                                ((IDataAdapterExtensions)dataAdapter).SetWorkingSet(null);
                            }
                        }
                    }
                }
                finally
                {
                    Provider.ReleaseConnection(conn);
                }
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Validates the hashtable object in the Database Access layer.
        /// </summary>
        /// <param name="updateCmdSet">Hashtable which holds information.</param>
        private void VerifyValidCommandSet(Hashtable updateCmdSet)
        {
            // A null table, an empty table, or a table with none of the four recognised keys is
            // logged and rejected before any connection is taken.
            if (updateCmdSet == null || updateCmdSet.Count < 1
                || ((!updateCmdSet.Contains("SelectCmd"))
                    && (!updateCmdSet.Contains("UpdateCmd"))
                    && (!updateCmdSet.Contains("InsertCmd"))
                    && (!updateCmdSet.Contains("DeleteCmd"))))
            {
                string errMsg = @"Invalid updateCmdSet was passed to DataAccessor:VerifyValidCommandSet";
                EventLogger.WriteMessage(@"DataAccessor:VerifyValidCommandSet", errMsg, MessageType.Error);
                throw new ArgumentException(errMsg, "updateCmdSet");
            }
        }

        /// <summary>
        /// Applies the commandText and parameters onto an IDbCommand.
        /// </summary>
        /// <param name="command"><see cref="IDbCommand">IDbCommand</see> object.</param>
        /// <param name="commandText">Sql string.</param>
        /// <param name="parameters"><see cref="WorkingSet">WorkingSet</see> object.</param>
        private void ApplySQLCommandTextToCommand(IDbCommand command, string commandText, WorkingSet parameters)
        {
            if (parameters == null)
            {
                // Raw SQL is always resolved in RawCommandsGroup, whatever the default command
                // group is.
                Provider.ApplyCommandInfo(command, CommandFactory.Commands(RawCommandsGroup).Command(commandText));
            }
            else
            {
                Provider.ApplyCommandInfo(command, CommandFactory.Commands(RawCommandsGroup).Command(commandText), parameters);
            }
        }

        /// <summary>
        /// Updates database from <see cref="DataTable">dataTable</see>.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="dataTable"><see cref="DataTable">DataTable</see> object containing modifications.</param>
        public void UpdateFromDataTable(string commandGroup, string commandName, DataTable dataTable)
        {
            UpdateFromDataTable(commandGroup, commandName, dataTable, null);
        }

        /// <summary>
        /// Updates database from <see cref="DataTable">dataTable</see>.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="dataTable"><see cref="DataTable">DataTable</see> object containing modifications.</param>
        public void UpdateFromDataTable(string commandName, DataTable dataTable)
        {
            UpdateFromDataTable(_defaultCommandGroup, commandName, dataTable, null);
        }

        /// <summary>
        /// Updates database from <see cref="DataTable">dataTable</see>.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="dataTable"><see cref="DataTable">DataTable</see> object containing modifications.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        public void UpdateFromDataTable(string commandName, DataTable dataTable, WorkingSet workingSet)
        {
            UpdateFromDataTable(_defaultCommandGroup, commandName, dataTable, workingSet);
        }

        #endregion Update and Delete Methods

        #region ExecuteNonQueryCommand

        /// <summary>
        /// Executes a specific command and no DataSet will be returned.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        public void ExecuteNonQueryCommand(string commandGroup, string commandName, WorkingSet workingSet)
        {
            try
            {
                ArgumentValidator.ValidateNonEmptyString(commandGroup, "commandGroup", GetType().Name);
                ArgumentValidator.ValidateNonEmptyString(commandName, "commandName", GetType().Name);

                IDbConnection conn = Provider.GetConnection();
                try
                {
                    IDbCommand command = conn.CreateCommand();
                    if (workingSet == null)
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName));
                    }
                    else
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName), workingSet);
                    }
                    // The affected row count is discarded.
                    command.ExecuteNonQuery();
                }
                finally
                {
                    Provider.ReleaseConnection(conn);
                }
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Executes a specific command and no DataSet will be returned.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        public void ExecuteNonQueryCommand(string commandGroup, string commandName)
        {
            ExecuteNonQueryCommand(commandGroup, commandName, null);
        }

        /// <summary>
        /// Executes a specific command and no DataSet will be returned.  Uses the default
        /// command group.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        public void ExecuteNonQueryCommand(string commandName)
        {
            ExecuteNonQueryCommand(_defaultCommandGroup, commandName, null);
        }

        /// <summary>
        /// Executes a specific command and no DataSet will be returned.  
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        public void ExecuteNonQueryCommand(string commandName, WorkingSet workingSet)
        {
            ExecuteNonQueryCommand(_defaultCommandGroup, commandName, workingSet);
        }
        #endregion

        #region ExecuteScalarCommand

        /// <summary>
        /// Executes a specific command and first column of first row of the result set is returned.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        /// <returns><see cref="Object">Object</see> object containing the result set.</returns>
        public Object ExecuteScalarCommand(string commandGroup, string commandName, WorkingSet workingSet)
        {
            try
            {
                ArgumentValidator.ValidateNonEmptyString(commandGroup, "commandGroup", GetType().Name);
                ArgumentValidator.ValidateNonEmptyString(commandName, "commandName", GetType().Name);

                IDbConnection conn = Provider.GetConnection();
                Object retVal = null;
                try
                {
                    IDbCommand command = conn.CreateCommand();
                    if (workingSet == null)
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName));
                    }
                    else
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName), workingSet);
                    }
                    // ExecuteScalar returns null when there are no rows; a database NULL in the
                    // first cell comes back as DBNull.
                    retVal = command.ExecuteScalar();
                }
                finally
                {
                    Provider.ReleaseConnection(conn);
                }
                return retVal;
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// Executes a specific command and first column of first row of the result set is returned.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        /// <returns><see cref="Object">Object</see> object containing the result set.</returns>
        public Object ExecuteScalarCommand(string commandGroup, string commandName)
        {
            return ExecuteScalarCommand(commandGroup, commandName, null);
        }

        /// <summary>
        /// Executes a specific command and first column of first row of the result set is returned.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <returns><see cref="Object">Object</see> object containing the result set.</returns>
        public Object ExecuteScalarCommand(string commandName)
        {
            return ExecuteScalarCommand(_defaultCommandGroup, commandName, null);
        }

        /// <summary>
        /// Executes a specific command and first column of first row of the result set is returned.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="workingSet"><see cref="WorkingSet">WorkingSet</see> object.</param>
        /// <returns><see cref="Object">Object</see> object containing the result set.</returns>
        public Object ExecuteScalarCommand(string commandName, WorkingSet workingSet)
        {
            return ExecuteScalarCommand(_defaultCommandGroup, commandName, workingSet);
        }
        #endregion

        #region GetReader

        /// <summary>
        /// This method gets an IDataReader object for a particular command.
        /// It is a proxy for the ExecuteReader method.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="readerBehavior"> The <see cref="CommandBehavior">CommandBehavior</see> statement.</param>
        /// <param name="workingSet"> The <see cref="WorkingSet">WorkingSet</see> statement.</param>
        /// <returns><see cref="IDataReader">IDataReader</see> object.</returns>
        public IDataReader GetReader(string commandGroup, string commandName, 
                                     CommandBehavior readerBehavior, WorkingSet workingSet)
        {
            try
            {
                ArgumentValidator.ValidateNonEmptyString(commandGroup, "commandGroup", GetType().Name);
                ArgumentValidator.ValidateNonEmptyString(commandName, "commandName", GetType().Name);
                // The connection is deliberately not released in a finally block, because the
                // returned reader still depends on it. If anything fails before the reader is
                // opened, the connection is released before the exception goes on.
                IDbConnection conn = Provider.GetConnection();
                IDataReader reader;
                try
                {
                    IDbCommand command = conn.CreateCommand();
                    if (workingSet == null)
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName));
                    }
                    else
                    {
                        Provider.ApplyCommandInfo(command, CommandFactory.Commands(commandGroup).Command(commandName), workingSet);
                    }
                    reader = command.ExecuteReader(readerBehavior);
                }
                catch
                {
                    Provider.ReleaseConnection(conn);
                    throw;
                }
                if (_readerConnections == null)
                {
                    _readerConnections = new Hashtable();
                }
                // The reader's hash code is the key that ReleaseReader later uses to find this
                // connection. A duplicate key makes Hashtable.Add throw, and the open reader and
                // connection are then never handed back to the caller. The connection is not
                // released here because the reader still needs it; only ReleaseReader gives it
                // back to the provider.
                _readerConnections.Add(reader.GetHashCode(), conn);
                return reader;
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        /// <summary>
        /// This method gets an IDataReader object for a particular command.
        /// It is a proxy for the ExecuteReader method.
        /// </summary>
        /// <param name="commandGroup">Command family name.</param>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="readerBehavior"> The <see cref="CommandBehavior">CommandBehavior</see> statement.</param>
        /// <returns><see cref="IDataReader">IDataReader</see> object.</returns>
        public IDataReader GetReader(string commandGroup, string commandName, 
                                     CommandBehavior readerBehavior)
        {
            return GetReader(commandGroup, commandName, readerBehavior, null);
        }

        /// <summary>
        /// This method gets an IDataReader object for a particular command.
        /// It is a proxy for the ExecuteReader method.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="readerBehavior"> The <see cref="CommandBehavior">CommandBehavior</see> statement.</param>
        /// <returns><see cref="IDataReader">IDataReader</see> object.</returns>
        public IDataReader GetReader(string commandName, 
                                     CommandBehavior readerBehavior)
        {
            return GetReader(_defaultCommandGroup, commandName, readerBehavior, null);
        }

        /// <summary>
        /// This method gets an IDataReader object for a particular command.
        /// It is a proxy for the ExecuteReader method.
        /// </summary>
        /// <param name="commandName">Command registered name.</param>
        /// <param name="readerBehavior"> The <see cref="CommandBehavior">CommandBehavior</see> statement.</param>
        /// <param name="workingSet"> The <see cref="WorkingSet">WorkingSet</see> statement.</param>
        /// <returns><see cref="IDataReader">IDataReader</see> object.</returns>
        public IDataReader GetReader(string commandName, 
                                     CommandBehavior readerBehavior, WorkingSet workingSet)
        {
            return GetReader(_defaultCommandGroup, commandName, readerBehavior, workingSet);
        }
        /// <summary>
        /// releases the reader, including closing the reader and releasing the underlying connection
        /// </summary>
        /// <param name="reader">The reader to release</param>
        /// <example>Release the datareader.
        /// <code>
        /// IDataReader reader = ado.GetReader(DataAccessor.RawCommandsGroup, "GetCustomersByCountry", CommandBehavior.CloseConnection, somevalues);
        /// // use reader
        /// ado.ReleaseReader(reader);
        /// </code>
        /// </example>
        public void ReleaseReader(IDataReader reader)
        {
            try
            {
                ArgumentValidator.ValidateNonNullReference(reader, "reader", GetType().Name);
                // The reader is closed before its connection is looked up and released, so the
                // provider never gets back a connection that still has an open reader on it.
                reader.Close();
                // The lookup uses the same hash code that GetReader registered, so it only
                // succeeds for the same reader object. A reader this instance did not create
                // returns null, and only the reader itself is closed.
                IDbConnection conn = GetReaderConnection(reader.GetHashCode());
                if (conn != null)
                {
                    Provider.ReleaseConnection(conn);
                }
                reader.Dispose();
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
            }
        #endregion

        #region FreeConnection

        /// <summary>
        /// Frees the current connection.
        /// </summary>
        public void FreeConnection()
        {
            try
            {
                // This borrows the provider's connection and closes it before handing it back.
                IDbConnection conn = Provider.GetConnection();
                try
                {
                    conn.Close();
                }
                finally
                {
                    Provider.ReleaseConnection(conn);
                }
            }
            catch (Exception e)
            {
                AddHandler(e);
                throw;
            }
        }

        #endregion
        
        /// <summary>
        /// Provides an instance of DbCommandsFactory.  This is an accessor that will
        /// ensure that only one instance of DbCommandsFactory is created per DataAccessor
        /// instance.
        /// </summary>
        private IDbCommandsFactory CommandFactory
        {
            get
            {
                if (_commandFactory == null)
                {
                    // The factory is keyed only by dbType and is created once per instance, on
                    // first use.
                    _commandFactory = new DbCommandFactory(_dbType);
                }
                return _commandFactory;
            }
        }

        private IReportErrorExceptionHandler DataAccessExceptionHandler
        {
            get
            {
                // This is not cached: the handler is requested from DbProviders every time the
                // property is read, and it may be null.
                return DbProviders.ExceptionHandler(_dbType);
            }
        }

        /// <summary>
        /// When retrieving a single DataTable make sure that we only have one DataTable, 
        /// because the method being called expects one table only.
        /// </summary>
        private void ValidateSingleDataTable(DataSet dataSet)
        {
            if (dataSet.Tables.Count != 1)
            {
                // For example, a command that returns two result sets gives Count 2, which is
                // formatted into the message before the exception is thrown.
                string strMsg = String.Format(Thread.CurrentThread.CurrentCulture, 
                                              StringTable.GetString("ToManyDataTables"), 
                                              dataSet.Tables.Count);
                EventLogger.WriteMessage(GetType().Name, strMsg, MessageType.Error);
                throw new DataException(strMsg);
            }
        }

        /// <summary>
        /// Returns the connection that was opened when a datareader was created
        /// and then removes it from the Hashtable.
        /// </summary>
        /// <param name="hashCode">Int containing the datareader's hashcode</param>
        /// <returns>IDbConnection object that was created along with the datareader</returns>
        private IDbConnection GetReaderConnection(int hashCode)
        {
            // The value stays null when no reader was registered under this hash code.
            IDbConnection conn = null;

            // If any connections were opened along with readers that need
            // to be released we will get them here.
            if (_readerConnections != null)
            {
                if (_readerConnections.Contains(hashCode))
                {
                    conn = (IDbConnection)_readerConnections[hashCode];
                    _readerConnections.Remove(hashCode);

                    // set to null if the collection is empty.  Since we check for null
                    // above that will save us from iterations through empty collections.
                    if (_readerConnections.Count == 0)
                    {
                        _readerConnections = null;
                    }
                }
            }
            return conn;
        }
        /// <summary>
        /// Adds the data access exception handler to the exception's data.
        /// </summary>
        /// <param name="e">Exception</param>
        void AddHandler(Exception e)
        {
            // The handler is attached only once per exception. A nested call that already tagged
            // it and rethrew leaves the existing entry alone, so the Hashtable Add does not fail
            // on a duplicate key.
            if (DataAccessExceptionHandler != null && !e.Data.Contains(Constants.DataAccessExceptionHandler))
            {
                // The handler property is evaluated again here, which asks DbProviders for a
                // second time.
                e.Data.Add(Constants.DataAccessExceptionHandler, DataAccessExceptionHandler);
            }
        }
    }
}
