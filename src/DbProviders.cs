/*
 * Builds two lookup tables keyed by database type, once per process at type initialization, from
 * every XML file in the shared providers folder. One table holds provider factories and the other
 * holds error exception handlers. Each Provider element adds a factory, and an optional
 * ExceptionHandler child adds a handler object that is created right away. Callers then ask by
 * database type for a provider, bound either to a connection string or to a transaction id, or for
 * the handler. Each read locks the table it uses, and an unknown type gives null rather than an
 * error.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

using Sage.Activation;
using Sage.Diagnostics;

namespace Sage.Data.AOF {
	/// <summary>
	/// Summary description for DbProviders.
	/// </summary>
	internal class DbProviders {

		//-----------------------------------
		// STATIC
		//-----------------------------------
		static DbProviders() {
			// Both tables must exist before LoadMaps fills them. Any exception thrown while
			// loading escapes the static constructor, and the type cannot be used afterwards.
			_providerMap = new Hashtable() ;
			_exceptionHandlerMap = new Hashtable() ;
			LoadMaps() ;
		}

		//-----------------------------------
		// PRIVATE
		//-----------------------------------
		private DbProviders(){}

		//-----------------------------------
		// PUBLIC
		//-----------------------------------
		public static bool Contains(string dbType) {
			bool ret = false ;
			lock ( _providerMap ) {
				ret = _providerMap.Contains( dbType ) ;
			}
			return ret ;
		}

		public static bool ContainsExceptionHandler(string dbType) {
			bool ret = false ;
			lock ( _exceptionHandlerMap ) {
				ret = _exceptionHandlerMap.Contains( dbType ) ;
			}
			return ret ;
		}

		/// <summary>
		/// Returns null for an unregistered dbType; otherwise the registered factory builds the
		/// provider from the connection string.
		/// </summary>
		public static IDataAccessProvider Provider(string dbType, string connectionString) {
			IDataAccessProvider accessProvider = null ;
			lock ( _providerMap ) {
				if ( _providerMap.Contains( dbType ) ) {
					accessProvider = ((DataAccessProviderFactory)_providerMap[dbType]).GetProvider( connectionString ) ;
				}
			}
			return accessProvider ;
		}

		/// <summary>
		/// Same lookup, but the factory builds a provider for the given transaction id.
		/// </summary>
		public static IDataAccessProvider Provider(string dbType, int transactionId) {
			IDataAccessProvider accessProvider = null ;
			lock ( _providerMap ) {
				if ( _providerMap.Contains( dbType ) ) {
					accessProvider = ((DataAccessProviderFactory)_providerMap[dbType]).GetProvider( transactionId ) ;
				}
			}
			return accessProvider ;
		}

		public static IReportErrorExceptionHandler ExceptionHandler(string dbType) {
			IReportErrorExceptionHandler handler = null ;
			lock ( _exceptionHandlerMap ) {
				if ( _exceptionHandlerMap.Contains( dbType ) ) {
					handler = (IReportErrorExceptionHandler)_exceptionHandlerMap[dbType] ;
				}
			}
			return handler ;
		}

		//-----------------------------------
		// PRIVATE
		//-----------------------------------
		private static void LoadMaps() {
			// A DbType that appears twice in one file or across files makes Hashtable.Add throw,
			// which stops loading.
			string[] files = Directory.GetFiles( ProvidersDirectory, "*.xml" ) ;
			XmlReaderSettings settings = new XmlReaderSettings() ;
			// DTDs are skipped and no external resource is resolved while the provider files are
			// read.
			settings.DtdProcessing = DtdProcessing.Ignore ;
			settings.XmlResolver = null ;
			foreach( string s in files ) {
				XPathDocument document ;
				using ( XmlReader reader = XmlReader.Create( s, settings ) ) {
					document = new XPathDocument( reader ) ;
				}
				XPathNavigator navigator = document.CreateNavigator() ;
				// Matches Provider elements under a Providers element at any depth; both adds then
				// read the same current node.
				XPathNodeIterator iter = navigator.Select( "//Providers/Provider" ) ;
				while ( iter.MoveNext() ) {
					AddDbProviderToMap( iter ) ;
					AddExceptionHandlerToMap( iter ) ;
				}// while
			}// foreach
		}

		private static string ProvidersDirectory {
			// The path is joined with a backslash, giving {location}\Data\Providers.
			get { return string.Format( CultureInfo.CurrentCulture, @"{0}\Data\Providers", Sage.Configuration.LibraryManager.SharedConfigLocation) ; }
		}

		private static void AddDbProviderToMap(XPathNodeIterator itr) {
			lock( _providerMap ) {
				// GetAttribute returns an empty string for a missing attribute rather than null.
				string dbType		= itr.Current.GetAttribute( "DbType", string.Empty ) ;
				string type			= itr.Current.GetAttribute( "Type", string.Empty ) ;
				string assembly		= itr.Current.GetAttribute( "Assembly", string.Empty ) ;
				string codebase		= itr.Current.GetAttribute( "Codebase", string.Empty ) ;

				DataAccessProviderFactory factory = new DataAccessProviderFactory( assembly, type, codebase ) ;
				_providerMap.Add( dbType, factory ) ;
			}// lock
		}

		private static void AddExceptionHandlerToMap(XPathNodeIterator itr) {
			lock ( _exceptionHandlerMap ) {
				string dbType			= itr.Current.GetAttribute( "DbType", string.Empty ) ;
				XPathNavigator handlerNav = itr.Current.SelectSingleNode( "ExceptionHandler" ) ;
				if ( handlerNav != null ) {
					string handlerType		= handlerNav.GetAttribute( "Type", string.Empty ) ;
					string handlerAssembly	= handlerNav.GetAttribute( "Assembly", string.Empty ) ;
					string handlerCodebase	= handlerNav.GetAttribute( "Codebase", string.Empty ) ;

					// A handler that fails to build comes back as null and is still added, so
					// ContainsExceptionHandler then reports true while ExceptionHandler returns
					// null.
					IReportErrorExceptionHandler handler = CreateExceptionHandler( handlerAssembly, handlerType, handlerCodebase ) ;
					_exceptionHandlerMap.Add(dbType, handler) ;
				}
			}// lock
		}

		private static IReportErrorExceptionHandler CreateExceptionHandler(string assembly, string type, string codebase) {
			IReportErrorExceptionHandler handler = null ;

			try {
				// An empty codebase, as from a missing attribute, selects the two-argument
				// TypeFactory call.
				if ( codebase.Length > 0 ) {
					handler = (IReportErrorExceptionHandler)TypeFactory.CreateDotNetComponent( assembly, type, codebase ) ;
				}
				else {
					handler = (IReportErrorExceptionHandler)TypeFactory.CreateDotNetComponent( assembly, type ) ;
				}
			}
			catch ( Exception e ) {
				// Any failure, including a failed cast to the handler interface, is written to
				// ErrorTrace with a localized message that names the codebase only when one was
				// given. Null is then returned.
				string msg= null ;
				if ( codebase.Length > 0 ) {
					msg =  string.Format( Thread.CurrentThread.CurrentCulture, StringTable.GetString("ErrorCreatingExceptionHandlerWithCodebase"), 
						assembly, type, codebase, e.Message ) ;
				}
				else {
					msg =  string.Format( Thread.CurrentThread.CurrentCulture, StringTable.GetString("ErrorCreatingExceptionHandler"), 
						assembly, type, e.Message ) ;
				}
				ErrorTrace.WriteLine( null, msg ) ;
			}
			return handler ;
		}

		private static readonly Hashtable _providerMap ;
		private static readonly Hashtable _exceptionHandlerMap ;
	}
}
