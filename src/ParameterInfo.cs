/*
 * Holds one command parameter's name, database type and token, and optionally the source column
 * and row version its value is read from.
 */
using System;
using System.Data;

using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for ParameterInfo.
	/// </summary>
	public class ParameterInfo
	{
		public ParameterInfo(string name, string sourceColumn, DataRowVersion rowVersion, DbType type, string token)
		{
			// Only name and token are checked as non-empty strings; sourceColumn is not checked
			// and may be null.
			ArgumentValidator.ValidateNonEmptyString( name, "name", GetType().Name ) ;
			ArgumentValidator.ValidateNonEmptyString( token, "token", GetType().Name ) ;

			_rowVersion = rowVersion ;
			_sourceColumn = sourceColumn ;
			_name = name ;
			_type = type ;
			_token = token ;
		}

		/// <summary>
		/// This form leaves SourceColumn null and keeps RowVersion at DataRowVersion.Default from
		/// the field initializer.
		/// </summary>
		public ParameterInfo( string name, DbType type, string token) {
			ArgumentValidator.ValidateNonEmptyString( name, "name", GetType().Name ) ;
			ArgumentValidator.ValidateNonEmptyString( token, "token", GetType().Name ) ;

			_name = name ;
			_type = type ;
			_token = token ;

		}

		public string Name {
			get { return _name ;}
		}

		public string SourceColumn {
			get { return _sourceColumn ;}
		}

		public DbType Type {
			get { return _type;}
		}

		public string Token {
			get { return _token;}
		}

		public DataRowVersion RowVersion {
			get { return _rowVersion;}
		}

		private DataRowVersion	_rowVersion = DataRowVersion.Default;
		private string			_sourceColumn;  
		private string			_name ;
		private DbType			_type ;
		private string			_token ;
	}
}
