/*
 * Keeps active transactions in a sorted table keyed by int id, shared by all callers under one
 * lock on the TransactionPool type. Add hands out the id, and GetTransactionInfo and
 * RemoveTransaction read or take entries back. A timer started at type initialization checks every
 * five minutes for entries idle past their timeout, then rolls them back, logs it and drops them.
 */
using System;
using System.Collections;
using System.Data;
using System.Threading;

using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for TransactionPool.
	/// </summary>
	internal class TransactionPool
	{
		private TransactionPool(){}

		public static bool Contains(int transactionId) {
			lock ( typeof( TransactionPool ) ) {
				return _pool.Contains( transactionId ) ;
			}
		}

		public static int Add(TransactionInfo info) {
			ArgumentValidator.ValidateNonNullReference( info, "info", "TransactionPool" ) ;
			
			lock ( typeof( TransactionPool ) ) {
				// Starts at Count + 1 and steps past used ids. With ids 1 and 3 held, Count is 2,
				// so 3 is tried, found taken, and 4 is returned.
				int id = _pool.Count + 1 ;
				//Ensure we don't have a Id conflict
				while (_pool.ContainsKey(id)) {
					id++;
				}
				info.Id = id ;
				_pool.Add( id, info ) ;
				return id ;
			}
		}

		/// <summary>
		/// The entry is only removed; the transaction comes back neither committed nor rolled back,
		/// and an unknown id gives null.
		/// </summary>
		public static IDbTransaction RemoveTransaction(int transactionId) {
			IDbTransaction transaction = null ;
			
			lock ( typeof( TransactionPool ) ) {
				if ( _pool.ContainsKey( transactionId ) ) {
					transaction = ((TransactionInfo)_pool[transactionId]).Transaction ;
					_pool.Remove( transactionId ) ;
				}
			}
			return transaction ;
		}

		/// <summary>
		/// Unlike the other lookups, an unknown id or a null entry throws a DataException with a
		/// localized message.
		/// </summary>
		public static TransactionInfo GetTransactionInfo(int transactionId) {
			TransactionInfo info = null ;

			lock ( typeof( TransactionPool ) ) {
				if ( _pool.Contains( transactionId ) ) {
					info = (TransactionInfo)_pool[transactionId] ;
					if ( info == null ) {
						string msg = string.Format(Thread.CurrentThread.CurrentCulture,
							StringTable.GetString("FailedToRetrieveTransactionInfoFormat"), 
							transactionId) ;
						throw new DataException(msg);
					}
				}
				else {
					string msg = string.Format(Thread.CurrentThread.CurrentCulture, 
						StringTable.GetString("TransactionNotFoundErrorFormat"), 
						transactionId) ;
					throw new DataException(msg);
				}
			}
			return info ;
		}

		private static void TransactionMonitor(object state) {
			ArrayList removedIds = null ;
			lock ( typeof( TransactionPool ) ) {
				foreach ( TransactionInfo info in _pool.Values ) { 
					TimeSpan currentTime = new TimeSpan( DateTime.Now.Ticks ) ;
					TimeSpan auditTime = new TimeSpan( info.LastAccessed.Ticks ) ;
					TimeSpan elapsed = currentTime - auditTime ;
					
					// -1 means no timeout; otherwise the value is minutes, so a 10-minute timeout
					// with LastAccessed 12 minutes ago qualifies. With a five-minute check,
					// rollback can come up to five minutes after the limit.
					if ( info.TransactionTimeout != -1 &&  elapsed.TotalMinutes >= info.TransactionTimeout ) {
						if ( removedIds == null ) {
							removedIds = new ArrayList();
						}
						removedIds.Add( info.Id ) ;
						// Connection is read before Rollback, which clears it. The provider still holds
						// the transaction id, so its ReleaseConnection leaves the connection open, and
						// it is disposed here. A failure is logged, so that the timer callback goes on
						// and every expired entry is removed.
						IDbConnection connection = null ;
						try {
							connection = info.Transaction.Connection ;
							info.Transaction.Rollback();
							info.Provider.ReleaseConnection( connection ) ;
						}
						catch ( Exception e ) {
							EventLogger.WriteMessage("Transaction Pool", e.Message, 
								MessageType.Error) ;
						}
						finally {
							if ( connection != null ) {
								connection.Dispose() ;
							}
						}

						string message = string.Format(Thread.CurrentThread.CurrentCulture, 
							StringTable.GetString("TransactionTimeoutFormat"), info.Creator, info.LastAccessed) ;

						//Log the rollback to the application event log.
						EventLogger.WriteMessage("Transaction Pool", message, 
							MessageType.Information) ;
					}
				}
				// Entries are removed after the loop, because changing the SortedList while
				// enumerating its Values would throw.
				if ( removedIds != null ) {
					foreach ( int id in removedIds ) {
						_pool.Remove( id ) ;
					}
				}
			}
		}
		
		private static SortedList _pool = new SortedList() ;
		/// <summary>
		/// Due time and period are both 300000 ms, which is five minutes.
		/// </summary>
		private static Timer _transactionMonitor = new Timer( new TimerCallback( TransactionMonitor ), null, 300000, 300000 ) ;
	}
}
