/*
 * Carries a row-level validation problem out of a data adapter. It holds the DataRow, the action
 * on it, the column at fault, the message with its type, hint, caption and ids, and the row's
 * position in its table. Public constructors either take the column and message directly or derive
 * both from errors already set on the row. Every one of them funnels into Construct, which
 * computes the position. All state survives serialization except the row itself, and GetResponse
 * reads a user's choice back from a message-response XML document.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

using Sage.AOF ;
using Sage.Diagnostics ;
using Sage.Messaging ;

namespace Sage.Data.AOF
{
	/// <summary>
	/// The RowColumnException is raised by a DataAdapter when a user initiated action
	/// causes a constraint or 'in-row' business rule to be violated.  
	/// </summary>
	[Serializable]
	public class RowColumnException : Exception 
	{
		/// <summary>
		/// GetResponse parses this from the response text, and it returns NoResponse when there is
		/// no success.
		/// </summary>
		public enum UserResponse {
			Continue		= 0,
			Stop			= 1,
			NoResponse		= 2
		}
		public enum MessageType {
			Warning					= 0,
			WarningWithResponse		= 1,
			WarningWithOptionalResponse		= 2,
			Error					= 3,
			Information				= 4,
			OneTimeError			= 5
		}
		
		public enum MessageHint {
			None					= 0,
			Escape					= 1
		}

		/// <summary>
		/// The name of the return parameter that GetResponse reads the user's choice from.
		/// </summary>
		public const string UserResponseConstant = "UserResponse" ;

		//-----------------------------------
		// PROPERTIES
		//-----------------------------------
		//Provides a 'display hint' for a message
		public MessageHint DisplayHint {
			get { return _messageHint  ;}
		}

		public MessageType TypeOfMessage {
			get { return _messageType ;}
		}

		//Provides the exact row in the current DataSet that is in error.
		public int RowInError {
			get { return _rowInError ;}
		}

		//Provides the DataRow that is in error.
		public DataRow Row {
			get { return _row ;} 
		}

		//Provides the action that was performed on the row in error.
		public DataRowAction Action {
			get { return _action ;} 
		}

		//Provides the (possibly) alias'ed column that is causing the exception.
		public string BadColumnName {
			get { return _columnInError ;}
		}

		/// <summary>
		/// Returns the text kept here, not the base Exception message; the public constructors
		/// build the base without a message.
		/// </summary>
		public override string Message {
			get { return _message ;}
		}

		//-----------------------------------
		// CTORs
		//-----------------------------------
		public RowColumnException(DataRow row, DataRowAction action) {
			ArgumentValidator.ValidateNonNullReference( row, "Row", "RowColumnException") ;
			
			// _row must be set before GetFormattedError runs, because that method reads it. Only
			// the first column with an error is named.
			_row = row ;
			
			DataColumn[] columns = row.GetColumnsInError() ;
				
			if ( columns.Length != 0 ) {
				_columnInError = columns[0].ColumnName ;
			}

			_message = GetFormattedError() ;
			
			Construct( row, action, _columnInError, _message, MessageType.Error, MessageHint.None, "", "", "", "" ) ;
		}

		public RowColumnException(DataRow row, DataRowAction action, MessageType type) {
			ArgumentValidator.ValidateNonNullReference( row, "Row", "RowColumnException") ;
			
			_row = row ;
			
			DataColumn[] columns = row.GetColumnsInError() ;
			
			if ( columns.Length != 0 ) {
				_columnInError = columns[0].ColumnName ;
			}
			
			_message = GetFormattedError() ;
			
			Construct( row, action, _columnInError, _message, type , MessageHint.None, "", "", "", "") ;
		}

		/// <summary>
		/// Forms that take the column and message explicitly don't check row, and a null row gives
		/// RowInError -1.
		/// </summary>
		public RowColumnException(DataRow row, string columnInError, string message, 
			DataRowAction action) 
		{
			Construct( row, action, columnInError, message, MessageType.Error, MessageHint.None, "", "", "", "" ) ; 
		}

		public RowColumnException(DataRow row, string columnInError, string message, 
			DataRowAction action, MessageType type) 
		{
			Construct( row, action, columnInError, message, type, MessageHint.None, "", "", "", "" ) ;
		}

		public RowColumnException(DataRow row, string columnInError, string message, 
			DataRowAction action, MessageType type, MessageHint hint)
		{
			Construct( row, action, columnInError, message, type, hint, "", "", "", "") ;
		}

		public RowColumnException(DataRow row, string columnInError, string message, 
			DataRowAction action, MessageType type, MessageHint hint, string caption)
		{
			Construct( row, action, columnInError, message, type, hint, caption, "", "", "") ;
		}

		public RowColumnException(DataRow row, string columnInError, string message, 
			DataRowAction action, MessageType type, MessageHint hint, string caption, string additionalInformation)
		{
			Construct( row, action, columnInError, message, type, hint, caption, additionalInformation, "", "") ;
		}

		public RowColumnException(DataRow row, string columnInError, string message, 
			DataRowAction action, MessageType type, MessageHint hint, string caption, string additionalInformation, 
			string messageId)
		{
			Construct( row, action, columnInError, message, type, hint, caption, additionalInformation, 
				messageId, "") ;
		}

		public RowColumnException(DataRow row, string columnInError, string message, 
			DataRowAction action, MessageType type, MessageHint hint, string caption, string additionalInformation, 
			string messageId, string errorId)
		{
			Construct( row, action, columnInError, message, type, hint, caption, additionalInformation, 
				messageId, errorId) ;
		}

		/// <summary>
		/// Reads back the keys that GetObjectData writes, so the names in both methods must match.
		/// </summary>
		private RowColumnException(SerializationInfo info, StreamingContext context) : base( info, context) {
			_rowInError = info.GetInt32("RowInError") ;
			_message = info.GetString("RowColumnMessage") ;
			_action = (DataRowAction) info.GetValue("Action", typeof(DataRowAction)) ;
			_columnInError = info.GetString("BadColumnName") ;
			_row = (DataRow) info.GetValue("Row", typeof(DataRow)) ;

			_messageType = (MessageType) info.GetValue("MessageType", typeof(MessageType)) ;
			_messageHint = (MessageHint) info.GetValue("MessageHint", typeof(MessageHint)) ;
			_caption = info.GetString("Caption") ;
			_messageId = info.GetString("MessageId") ;
			_additionalInformation = info.GetString("AdditionalInformation");
			_errorId = info.GetString("ErrorId");
		}

		//-----------------------------------
		// PRIVATE
		//-----------------------------------
		private void Construct(DataRow row, DataRowAction action, string columnInError, 
			string message, MessageType type, MessageHint hint, string caption, string additionalInformation,
			string messageId, string errorId) {
			_messageHint = hint ;
			_messageType = type ;
			_message = message ;
			_columnInError = columnInError ;
			_action = action ;
			_row = row ;
			_caption = caption ;
			_additionalInformation = additionalInformation;
			_messageId = messageId ;
			_errorId = errorId;
			// RowInError is the row's index in Table.Rows, with deleted rows counted; the fourth
			// row gives 3.
			if ( _row != null ) {
				_rowInError = row.Table.Rows.Count ;
				bool found = false ;
				int deletedRowCount = 0 ;
				for ( int i = 0; i < row.Table.Rows.Count; i ++ ) {
					if ( row.Table.Rows[i] == _row ) {
						_rowInError = i ;
						found = true ;
						break ;
					}
					else {
						if ( row.Table.Rows[i].RowState == DataRowState.Deleted ) {
							deletedRowCount ++ ;
						}
					}

				}
				// If the row is not found in Rows, the result is the row count less all deleted
				// rows, so 5 rows with 2 deleted gives 3.
				if ( !found ) {
					_rowInError = _rowInError - deletedRowCount ;
				}
			}
			else {
				_rowInError = -1 ;
			}
		}

		/// <summary>
		/// Builds the text from RowError, adds a CRLF when RowError isn't empty, then joins each
		/// column error with CRLF. RowError "Bad row" with column errors "x" and "y" gives "Bad
		/// row", CRLF, "x", CRLF, "y". With no column errors, the trailing CRLF stays.
		/// </summary>
		private string GetFormattedError() {
			if ( _row != null ) {
				string text = _row.RowError ;
				if ( text.Length > 0 ) {
					text += "\r\n";
				}
				ArrayList columnErrorList = new ArrayList(_row.GetColumnsInError());
				Hashtable errorList = new Hashtable();
				if ( columnErrorList.Count > 0 ) {
					foreach ( DataColumn col in columnErrorList ) {
						// Errors are keyed by column name and read back through the Hashtable's
						// keys, so their order follows hashing, not column order.
						errorList.Add( col.ColumnName, _row.GetColumnError(col) );
					}
				}
				ArrayList errors = new ArrayList();
				foreach ( string colName in errorList.Keys ) {
					errors.Add( errorList[colName] );
				}
				text += string.Join("\r\n",(string[])errors.ToArray(typeof(string)));
				return text ;
			}
			return "";
		}
		private string					_caption = "";
		private DataRow					_row ;
		private int						_rowInError ;
		private DataRowAction			_action ;
		private MessageType				_messageType = MessageType.Error ;
		private MessageHint				_messageHint = MessageHint.Escape ;
		private string					_message = "" ;
		private string					_messageId  = "" ;
		private string					_errorId  = "" ;
		/// <summary>
		/// Unlike Caption, AdditionalInformation, MessageId and ErrorId can be changed after the
		/// exception is built.
		/// </summary>
		public string AdditionalInformation {
			get { return _additionalInformation ;}
			set { _additionalInformation = value ;}
		}
		private string					_additionalInformation = "" ;
		private string					_columnInError = "" ;

		public string MessageId {
			get { return _messageId ;}
			set { _messageId = value ;}
		}

		public string ErrorId {
			get { return _errorId ;}
			set { _errorId = value ;}
		}
		//-----------------------------------
		// PUBLIC
		//-----------------------------------
		public string Caption {
			get { return _caption ;}
		}

		/// <summary>
		/// Reads the UserResponse return parameter of the success found for targetId. Enum.Parse
		/// accepts a name such as "Stop" or a number such as "1", both giving Stop, and throws on
		/// text that is neither a name nor a number.
		/// </summary>
		public static UserResponse GetResponse(string targetId, string xml) {
			UserResponse ret = UserResponse.NoResponse ;
			MessageResponseCollection responses = new MessageResponseCollection(xml);
			if ( responses.SuccessCount >= 1 ) {
				string strResponse = responses.Successes.Find(targetId).ReturnParams.Find(RowColumnException.UserResponseConstant).Text;
				ret = (UserResponse) Enum.Parse(typeof(UserResponse),strResponse);
			}
			return ret ;
		}

		/// <summary>
		/// Clears the row's errors, which GetFormattedError reads; a deserialized exception has no
		/// row, so nothing happens.
		/// </summary>
		public void ClearRowErrors() {
			if ( _row != null ) {
				_row.ClearErrors() ;
			}
		}

		/// <summary>
		/// Callers need the serialization formatter permission, and base.GetObjectData adds the
		/// Exception fields after these.
		/// </summary>
		[SecurityPermissionAttribute(SecurityAction.Demand,SerializationFormatter=true)]
		public override void GetObjectData(SerializationInfo info,StreamingContext context) {
			info.AddValue("RowInError", _rowInError) ;
			info.AddValue("Action", _action) ;
			// Exception writes its own "Message".
			info.AddValue("RowColumnMessage", _message) ;
			info.AddValue("BadColumnName", _columnInError) ;
			// A DataRow can't be serialized: the row stays behind, and a deserialized exception has none.
			info.AddValue("Row", null) ;

			info.AddValue("MessageType", _messageType) ;
			info.AddValue("MessageHint", _messageHint) ;
			info.AddValue("Caption", _caption) ;
			info.AddValue("MessageId", _messageId) ;
			info.AddValue("AdditionalInformation", _additionalInformation) ;
			info.AddValue("ErrorId", _errorId) ;
			base.GetObjectData(info, context); 
		}
	}
}
