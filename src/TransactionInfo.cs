/*
 * Records one pooled transaction: the transaction and its provider, the pool id, and the Windows
 * user who created it. It also keeps when the transaction was last used and its timeout in
 * minutes, which TransactionPool checks to roll back idle entries.
 */
using System;
using System.Data;
using System.Security.Principal;

using Sage.Diagnostics;

namespace Sage.Data.AOF {
	/// <summary>
	/// Summary description for TransactionInfo.
	/// </summary>
	internal class TransactionInfo {

		private TransactionInfo() {}

		public TransactionInfo(IDbTransaction transaction, IDataAccessProvider provider, int timeout) {
			ArgumentValidator.ValidateNonNullReference( transaction, "transaction", GetType().Name ) ;
			ArgumentValidator.ValidateNonNullReference( provider, "provider", GetType().Name ) ;

			_transaction = transaction ;
			_provider = provider ;
			_transactionTimeout = timeout ;
		}
		/// <summary>
		/// Without a timeout, the entry keeps -1, which the pool reads as never rolling back.
		/// </summary>
		public TransactionInfo(IDbTransaction transaction, IDataAccessProvider provider) {
			ArgumentValidator.ValidateNonNullReference( transaction, "transaction", GetType().Name ) ;
			ArgumentValidator.ValidateNonNullReference( provider, "provider", GetType().Name ) ;

			_transaction = transaction ;
			_provider = provider ;
		}

		/// <summary>
		/// Stays -1 until TransactionPool.Add assigns the pool key.
		/// </summary>
		public int Id {
			get { return _id ;}
			set { _id = value ;}
		}

		public IDbTransaction Transaction {
			get { return _transaction ;}
			set { _transaction = value ;}
		}

		public string Creator {
			get { return _creator ;}
		}

		/// <summary>
		/// Starts at construction, and the pool measures idle time from it. Unless it is moved
		/// forward, the entry times out that many minutes after creation.
		/// </summary>
		public DateTime LastAccessed {
			get { return _lastAccessed ;}
			set { _lastAccessed = value ;}
		}

		public int TransactionTimeout {
			get { return _transactionTimeout ;} 
			set { _transactionTimeout = value ;} 
		}

		public IDataAccessProvider Provider {
			get { return _provider ;}
		}

		//DEFAULTS: 
		// -1 indicates that there is no automatic rollback
		private static int	_defaultTransactionTimeout = -1 ;

		private	int					_id = -1 ;
		private	string				_creator = WindowsIdentity.GetCurrent().Name;
		private IDbTransaction		_transaction;
		private DateTime 			_lastAccessed = DateTime.Now ;
		private int					_transactionTimeout = _defaultTransactionTimeout ;

		private IDataAccessProvider	_provider;
	}
}
