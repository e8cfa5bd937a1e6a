using System;
using System.Data;
using System.Threading;
using Sage.Activation;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Factory to create IDataAccessProvider instance
	/// </summary>
	class DataAccessProviderFactory
	{
		/// <summary>Holds Assembly name specified in ADF</summary>
		string _assembly;
		/// <summary>Holds Type name specified in ADF</summary>
		string _type;
		/// <summary>Holds Codebase specified in ADF</summary>
		string _codebase;

		/// <summary>
		/// Creates an instance of the DataAccessProviderFactory class that can create IDataAccessProvider instances from Assembly, Type and Codebase attributes specified in the ADF file.
		/// </summary>
		/// <param name="assembly">Assembly name specified in ADF</param>
		/// <param name="type">Type name specified in ADF</param>
		/// <param name="codebase">Codebase specified in ADF</param>
		public DataAccessProviderFactory(string assembly, string type, string codebase)
		{
			ArgumentValidator.ValidateNonEmptyString(assembly, "assembly", GetType().Name);
			ArgumentValidator.ValidateNonEmptyString(type, "type", GetType().Name);

			_assembly = assembly;
			_type = type;
			// Null is stored as empty so that CreateProvider can test Length.
			_codebase = (codebase != null) ? codebase : String.Empty;
		}

		/// <summary>
		/// Creates an instance of the IDataAccessProvider provider and set its connection string.
		/// </summary>
		/// <param name="connectionString">Connection string to the database.</param>
		/// <returns>IDataAccessProvider instance</returns>
		public IDataAccessProvider GetProvider(string connectionString)
		{
			// The configured type must derive from DataAccessProvider, or the following cast
			// throws InvalidCastException.
			IDataAccessProvider provider = CreateProvider();

			((DataAccessProvider)provider).Initialize(connectionString);

			return provider;
		}

		/// <summary>
		/// Creates an instance of the IDataAccessProvider provider and set the transaction ID which can be from a current 
		/// transaction that this provider will participate in.
		/// </summary>
		/// <param name="transactionId"></param>
		/// <returns>IDataAccessProvider instance</returns>
		public IDataAccessProvider GetProvider(int transactionId)
		{
			// Binds the new provider to an existing pooled transaction instead of a connection
			// string.
			IDataAccessProvider provider = CreateProvider();

			// Set the transaction id
			((DataAccessProvider)provider).Initialize(transactionId);

			return provider;
		}

		IDataAccessProvider CreateProvider()
		{
			IDataAccessProvider provider = null;

			// Creation failures are logged and rethrown as DataException with the original as
			// inner exception. This includes a type that is not an IDataAccessProvider.
			try
			{
				if(_codebase.Length > 0)
				{
					provider = (IDataAccessProvider)TypeFactory.CreateDotNetComponent(_assembly, _type, _codebase);
				}
				else
				{
					provider = (IDataAccessProvider)TypeFactory.CreateDotNetComponent(_assembly, _type);
				}
			}
			catch(Exception e)
			{
				string msg = null;
				if(_codebase.Length > 0)
				{
					msg = String.Format(Thread.CurrentThread.CurrentCulture,
						StringTable.GetString("ErrorCreatingDataAccessComponentsProviderWithCodebase"),
						_assembly, _type, _codebase, e.Message);
				}
				else
				{
					msg = String.Format(Thread.CurrentThread.CurrentCulture,
						StringTable.GetString("ErrorCreatingDataAccessComponentsProvider"),
						_assembly, _type, e.Message);
				}

				EventLogger.WriteMessage(GetType().Name, msg, MessageType.Error);
				throw new DataException(msg, e);
			}

			return provider;
		}
	}
}
