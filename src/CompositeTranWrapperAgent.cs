using System;
using System.Data;
using System.ComponentModel;
using Sage.AOF;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Used as a wrapper for transactions that will attemp to rollback the transaction upon failure
	/// </summary>
	[Category("Data"), Description("Composite that intended for use in wrapping transactions to handle exceptions thrown from the data layer to abort/rollback those transactions")]
	public class CompositeTranWrapperAgent : CompositeAgent
	{
		#region instance members...
		private string _transactionName = "";
		private bool _autoCreateTransaction = true;
		#endregion instance members...


		#region constructor(s)
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public CompositeTranWrapperAgent() : base() { this.ActivationError +=new OnActivateErrorEventHandler(this.OnActivationError);}
		#endregion constructor(s)
		#region public properties
		[Description("The name of the working set value that will be used to store the resulting Transaction ID")]
		public string TransactionName
		{
			get{return this._transactionName;}
			set{this._transactionName = value;}
		}
		[Description("Controls whether a transaction is automatically managed (begin & commit) by this agent")]
		public bool AutoCreateTransaction
		{
			get {return this._autoCreateTransaction;}
			set {this._autoCreateTransaction = value;}
		}
		#endregion public properties


        #region overriden from Composite Agent
        protected override void OnActivate()
		{
            // Required even when AutoCreateTransaction is false, because the error handler rolls
            // back by this name.
            ArgumentValidator.ValidateNonEmptyString(this.TransactionName, "TransactionName", this.GetType().Name);

            if (this.AutoCreateTransaction)
            {
                BeginTransactionAgent beginner = new BeginTransactionAgent(this.TransactionName);
                // The transaction is begun on the shared working set before any sub agent runs, so
                // they can look it up by name.
                beginner.Activate(this.workingSet);

                //encorce the transaction name with all sub agents
                foreach (IAgent curAgent in this.SubAgents)
                {
                    if (curAgent is DataAgentBase)
                    {
                        DataAgentBase dA = (DataAgentBase)curAgent;
                        // Only sub agents with no transaction name of their own are joined to this
                        // transaction; an explicit name is kept.
                        if (dA.TransactionName == string.Empty || dA.TransactionName == null)
                        {
                            dA.TransactionName = this.TransactionName;
                        }
                    }
                }
            }

            // Runs the sub agents; if one throws, OnActivationError rolls back instead of reaching
            // the commit below.
            base.OnActivate();

            if (this.AutoCreateTransaction)
            {
                // Commit happens only after every sub agent succeeded.
                CommitTransactionAgent committer = new CommitTransactionAgent(this.TransactionName);
                committer.Activate(this.workingSet);
            }
		}    
		#endregion protected methods

        #region private methods
		/// <summary>
		/// Rolls back only a transaction named by this wrapper and still present in the working
		/// set, then rethrows as a DataException.
		/// </summary>
		private void OnActivationError(object sender, OnAgentErrorEventArgs args)
		{
			//rollback transactions at beginning 			
			if(this.TransactionName.Length > 0)
			{
				//BECAUSE THE TRANSACTION COULD FAIL IN WIERD WAYS...WE WILL ONLY ROLL BACK A TRANSACTION THAT WE NAME AND THAT SHOULD EXIST
				if(args.WorkingSet.Contains(this.TransactionName))
				{
                    //the TID could not be in the working set
                    ArgumentValidator.ValidateNonNullReference(this.workingSet.GetValue(this.TransactionName), "TransactionName", this.GetType().Name);
					IConnectionInfo connection;
					//get the connection to use to created the DataAccessor
					int TID				= (int)this.workingSet.GetValue(this.TransactionName);
					connection			= (IConnectionInfo)this.workingSet.GetValue(DataAgentBase.GetWorkingSetConnectionKeyForTransactionName(this.TransactionName));
					// Rebuilds an accessor from the stored connection and transaction id, since
					// the failing agent's accessor is not available here.
					DataAccessor facade = new DataAccessor(connection,TID);
					//rollback the transaction
					facade.RollbackTransaction();
					//consume it from the working set
					args.WorkingSet.RemoveValue(this.TransactionName);
					args.WorkingSet.RemoveValue(DataAgentBase.GetWorkingSetConnectionKeyForTransactionName(this.TransactionName));
                    // Logging failures are swallowed so they cannot hide the original error thrown
                    // below.
                    try
                    {
                        string sourceName = "Activation error in " + this.GetType().Name;
                        if (this.GetType().Name != this.InstanceName)
                            sourceName += "(" + this.InstanceName + ")";
                        EventLogger.WriteMessage(this.GetType().ToString(), sourceName, MessageType.Error);
                    }
                    catch
                    {
                        //do noting...
                    }
                    
                    //find inner exception...don't want to pass this to the user
                    Exception ex = args.Error;
                    // Walks to the innermost exception for the message, while the full error is
                    // kept as the inner exception.
                    while (ex.InnerException != null)
                        ex = ex.InnerException;

					//wrap proprietary error messages
					throw new DataException(String.Format(StringTable.GetString("TransactionFailed"),ex.Message),args.Error);
				}
			}
		}
		#endregion private methods
    }
}
