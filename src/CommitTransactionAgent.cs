/*
 * Commits the transaction named by TransactionName and clears its working-set entries. After
 * base.OnActivate, Accessor is built from the id and connection that the begin agent stored, and
 * removing both keys afterwards lets the same name be begun again.
 */
using System.ComponentModel;
using Sage.AOF;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for CommitTransactionAgent.
	/// </summary>
	[Category("Data"), Description("Commits a database transaction")]
	public class CommitTransactionAgent : DataAgentBase
	{
		#region constructors
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public CommitTransactionAgent() : base() { }
        public CommitTransactionAgent(string transactionName)
        {
            this.TransactionName = transactionName;
        }
		#endregion constructors


		#region overriden from DataAgentBase
		protected override void OnActivate()
		{
			base.OnActivate();
			this.Accessor.CommitTransaction();
			workingSet.RemoveValue(this.TransactionName);
			workingSet.RemoveValue(this.WorkingSetTransactionConnectionKey);
		}
		#endregion overriden from DataAgentBase
	}
}
