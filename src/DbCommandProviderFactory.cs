/*
 * Holds one command provider's activation details and creates that IDbCommands object only when it
 * is first asked for, then returns the same object on every later request.
 */
using System;
using System.Data;
using System.Threading;
using Sage.Activation;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	class DbCommandProviderFactory
	{
		string _assembly;
		string _type;
		string _codebase;
		IDbCommands _provider;

		public DbCommandProviderFactory(string assembly, string type, string codebase)
		{
			ArgumentValidator.ValidateNonEmptyString(assembly, "assembly", GetType().Name);
			ArgumentValidator.ValidateNonEmptyString(type, "type", GetType().Name);

			_assembly = assembly;
			_type = type;
			_codebase = (codebase != null) ? codebase : String.Empty;
		}

		public IDbCommands GetProvider
		{
			get
			{
				// There is no lock here; DbCommandFactory.Commands reads this property inside its
				// lock on the shared group table.
				if(_provider == null)
					CreateProvider();

				return _provider;
			}
		}

		void CreateProvider()
		{
			try
			{
				if(_codebase.Length > 0)
				{
					_provider = (IDbCommands)TypeFactory.CreateDotNetComponent(_assembly, _type, _codebase);
				}
				else
				{
					_provider = (IDbCommands)TypeFactory.CreateDotNetComponent(_assembly, _type);
				}

				// The activation strings are cleared only after a successful creation. A failure
				// keeps them for the error message and leaves _provider null, so the next
				// GetProvider read tries again.
				_assembly = null;
				_type = null;
				_codebase = null;
			}
			catch(Exception e)
			{
				string msg = null;
				if(_codebase.Length > 0)
				{
					msg = String.Format(Thread.CurrentThread.CurrentCulture,
						StringTable.GetString("ErrorCreatingCommandProviderWithCodebaseFormat"),
						_assembly, _type, _codebase, e.Message);
				}
				else
				{
					msg = String.Format(Thread.CurrentThread.CurrentCulture,
						StringTable.GetString("ErrorCreatingCommandProviderFormat"),
						_assembly, _type, e.Message);
				}

				EventLogger.WriteMessage(GetType().Name, msg, MessageType.Error);
				throw new DataException(msg, e);
			}
		}
	}
}
