/*
 * Declares the contract for a database access provider and the delegates for its events.
 * Connections are handed out and released, and commands get their text and WorkingSet parameters.
 * Adapters and DataSets are built, changes are written back, and tables get unique indexes and UTC
 * date settings.
 */
using System.Data;

using Sage.AOF;

namespace Sage.Data.AOF
{
	public delegate void DatabaseTableChangedHandler(object sender, string tablename) ;
	public delegate void RefreshDataHandler(object sender) ;
	
	/// <summary>
	/// Summary description for IDataAccessProvider.
	/// </summary>
	public interface IDataAccessProvider
	{
		bool FillSchemaInfo {
			get;
			set;
		}
		IDbConnection GetConnection() ;
		void ReleaseConnection(IDbConnection connection) ;

		void ApplyCommandInfo(IDbCommand command, string commandText) ;
		void ApplyCommandInfo(IDbCommand command, string commandText, WorkingSet parameters) ;
		IDbDataAdapter GetDataAdapter(IDbCommand selectCommand, bool buildUpdateCommands) ;

		DataSet GetDataSet(IDbCommand command) ;
		/// <summary>
		/// The overloads differ only in whether an isolation level or a timeout is given. Each
		/// returns an int, the type DbProviders uses to look up a provider by transaction.
		/// </summary>
		int BeginTransaction(IsolationLevel isoLevel) ;
		int BeginTransaction() ;
		int BeginTransaction(int timeout) ;
		void CommitTransaction( ) ;
		void RollbackTransaction(); 
		void BeginUpdate(IDbConnection connection) ;
		void EndUpdate(IDbConnection connection) ;

		void Update(DataSet dataSet, DataViewRowState rowState, IDataAdapter adapter) ;
		void Update(DataSet dataSet, IDataAdapter adapter) ;

		event RefreshDataHandler RefreshData ;
		event DatabaseTableChangedHandler TableChanged ;

		void SetConnectionInfo(IConnectionInfo connectionInfo) ;
		void ApplyUniqueIndexes(DataTable dataTable) ;
		void ApplyUTCDateTimeProperty(DataTable dataTable) ;
	}
}
