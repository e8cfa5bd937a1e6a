/*
 * Base for agents that reach data through a DataAccessor resolved from the working set. Subclasses
 * call base.OnActivate first, which applies the working-set changes queued on the agent, and then
 * use Accessor. Accessor picks either an open named transaction or a plain connection. The
 * connection comes from ConnectionKey or, when that is empty, from the key named by the
 * working-set entry "DefaultConnectionKey". A transaction's id is stored under TransactionName and
 * its connection under that name plus "Connection".
 */
using System;
using System.Data;
using System.Collections;
using System.ComponentModel;
using System.Collections.Specialized;
using Sage.AOF;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Base agent that provides DataAccessor and SQL command support
	/// </summary>
	public class DataAgentBase : Agent
	{
		#region instance members...
		bool						_transactionRequired;
		DataAccessor				_accessor;
		/// <summary>
		/// Queued values are keyed by name, so queuing the same key twice keeps only the last
		/// value.
		/// </summary>
		Hashtable                   _valuesToAdd    = new Hashtable();
        Hashtable                   _valuesToSet    = new Hashtable();
        /// <summary>
        /// The removal list can hold duplicates; the Contains check at activation makes a repeated
        /// removal a no-op.
        /// </summary>
        StringCollection            _valuesToRemove = new StringCollection();
        string                      _connectionKey  = "";
        string                      _transactionName = "";

		#endregion instance members...


		#region constructors
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public DataAgentBase() : base() {	}
		#endregion constructors

		#region public properties...
		[Category("Agent Properties"), Description("The name of the working set key that contains the IConnectionInfo to use to access data")]
		public string ConnectionKey
		{
			get{return this._connectionKey;}
			set{this._connectionKey = value;}
		}

		[Description("Optional: the name of the transaction to use")]
		public string TransactionName
		{
			get{return this._transactionName;}
			set{this._transactionName = value;}
		}

		[Description("Optional: if a transaction is named, it may or may not be in the working set based on how this agent is being used.  Set this value to true to treat this condition as an error.")]
		public bool TransactionRequired
		{
			get{return this._transactionRequired;}
			set{this._transactionRequired = value;}
		}
		#endregion public properties...


		#region overriden from Agent
		/// <summary>
		/// Activates the agent
		/// </summary>
		protected override void OnActivate(){
			//add value to working set	
			foreach (string valueName in this._valuesToAdd.Keys)
			{
				// Adds run first, then sets, then removals, so a key queued both to add and to
				// remove ends up removed. Within each Hashtable the order of keys is not defined.
				workingSet.AddValue(valueName,this._valuesToAdd[valueName]);
			}
			//set value to working set	
			foreach (string valueName in this._valuesToSet.Keys)
			{
				workingSet.SetValue(valueName,this._valuesToSet[valueName]);
			}
			//remove value to working set	
			foreach (string valueName in this._valuesToRemove)
			{
				if(workingSet.Contains(valueName))
					workingSet.RemoveValue(valueName);
			}
		}
		#endregion overriden from Agent...
        
		#region wrapper arround working set methods
		public void AddWorkingSetValueOnActivate(string key, object value)
		{
			this._valuesToAdd[key] = value;
		}
        public void SetWorkingSetValueOnActivate(string key, object value)
        {
            this._valuesToSet[key] = value;
        }
		public void RemoveWorkingSetValueOnActivate(string key)
		{
			this._valuesToRemove.Add(key);
		}
		#endregion 

		#region stuff extracted to static...
		protected DataAccessor Accessor
		{
			get
			{
				// The accessor is built once and cached, so later changes to the working set or to
				// TransactionName do not reach an agent that has already used it.
				if(_accessor == null)
				{
                    if (TransactionName != null && TransactionName.Length > 0)
                    {
                        //get connection and transaction from working set
                        if (workingSet.Contains(this.WorkingSetTransactionConnectionKey) && workingSet.Contains(this.TransactionName))
                        {
                            // Convert.ToInt32 accepts the stored transaction id in any convertible
                            // numeric form, not only a boxed int.
                            _accessor = new DataAccessor((IConnectionInfo)workingSet.GetValue(this.WorkingSetTransactionConnectionKey), Convert.ToInt32(workingSet.GetValue(this.TransactionName)));
                        }
                        else
                        {
                            // A named transaction whose entries are absent falls back to the plain
                            // connection unless TransactionRequired is true.
                            if (this.TransactionRequired)
                            {
                                throw new ArgumentException("Data Agents with specified transactions require transaction parameters to exist in the working set.\nUse the BeginTransactionAgent to correctly configure your transaction.");
                            }
                            //use default connection when no transaction is specified
                            _accessor = new DataAccessor(this.DataConnection);
                        }
                    }
                    else
                    {
                        _accessor = new DataAccessor(this.DataConnection);
                    }
				}
				return this._accessor;
			}
		}
		protected IConnectionInfo DataConnection
		{
			get
			{
				// Null is returned when the configured key or the default chain is missing.
				// Example: with ConnectionKey empty, "DefaultConnectionKey" = "Main" and "Main"
				// holding a connection, that connection is returned.
				IConnectionInfo returnValue = null;
				//defaults to "DefaultConnectionKey"
				if(this.ConnectionKey.Length > 0)
				{
                    if (workingSet.Contains(this.ConnectionKey))
                    {
                        returnValue = (IConnectionInfo)workingSet.GetValue(this.ConnectionKey);
                    }
				}
				else 
				{
					if(workingSet.Contains("DefaultConnectionKey"))
					{
						//get the default count or uses system
						string defCon = (string)workingSet.GetValue("DefaultConnectionKey");
						if(defCon != null && defCon.Length > 0 && workingSet.Contains(defCon))
						{
							returnValue = (IConnectionInfo)workingSet.GetValue(defCon);
						}
					}
				}
				return returnValue;
			}
		}

		protected string WorkingSetTransactionConnectionKey
		{
			get
			{
				string returnValue = "";
				// With no transaction named, the key is empty.
				if(this.TransactionName.Length > 0)
				{
					returnValue = GetWorkingSetConnectionKeyForTransactionName(this.TransactionName);
				}
				return returnValue;
			}
        }
        internal static string GetWorkingSetConnectionKeyForTransactionName(string transactionName)
        {
            // Example: a transaction named "Tx1" keeps its connection under "Tx1Connection". The
            // begin, commit and rollback code all derive the key this same way.
            return transactionName + "Connection";
        }
        #endregion
	}
}
