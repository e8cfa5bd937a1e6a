/*
 * Starts a database transaction and records it in the shared working set so that later data agents
 * can join it. On activation it requires a TransactionName and refuses to run if that name is
 * already a working-set key. It then opens the transaction on the agent's resolved connection and
 * stores the returned transaction id under the name. The connection goes under the name plus
 * "Connection", which is where DataAgentBase.Accessor and the commit agent look for both entries.
 */
using System;
using System.Data;
using System.ComponentModel;
using Sage.AOF;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for BeginTransactionAgent.
	/// </summary>
	[Category("Data"), Description("Begins a database transaction")]
	public class BeginTransactionAgent : DataAgentBase
	{
		#region instance members...
		IsolationLevel				_isoLevel				= IsolationLevel.Unspecified;
		/// <summary>
		/// Records that IsoLevel was assigned, so that even an explicit Unspecified counts as a
		/// request and selects the isolation-level overload of BeginTransaction.
		/// </summary>
		bool						_isoLevelSpecified		= false;
		#endregion instance members...


		#region constructor(s)
		public BeginTransactionAgent() { }
        public BeginTransactionAgent(string transactionName)
        {
            this.TransactionName = transactionName;
        }
		#endregion constructor(s)


		#region public properties
		[Description("A desired isolation level for the transaction, if supported by the database provider")]
		public IsolationLevel IsoLevel
		{
			get { return _isoLevel; }
			set
			{
				_isoLevel = value; 
				_isoLevelSpecified = true;
			}
		}
		#endregion public properties


		#region overriden from Agent & DataAgentBase
		protected override void OnActivate()
		{
			ArgumentValidator.ValidateNonEmptyString(this.TransactionName,"TransactionName",this.GetType().Name);

			base.OnActivate();
			
			// The duplicate check runs before BeginTransaction, so a name collision fails without
			// opening a database transaction.
			if(workingSet.Contains(this.TransactionName))
			{
				throw new System.Exception(string.Format(System.Threading.Thread.CurrentThread.CurrentCulture, StringTable.GetString("WorkingSetContainsTransaction"),this.TransactionName));
			}
			DataAccessor facade = new DataAccessor(this.DataConnection);
			int TID = 0;
			if(this._isoLevelSpecified)
			{
				TID = facade.BeginTransaction(this.IsoLevel);
			}
			else
			{
				TID = facade.BeginTransaction();
			}
			workingSet.AddValue(this.TransactionName,TID);
			workingSet.AddValue(this.WorkingSetTransactionConnectionKey,this.DataConnection);
		}	
		#endregion overriden from Agent & DataAgentBase
	}
}
