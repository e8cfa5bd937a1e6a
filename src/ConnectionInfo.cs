/*
 * Abstract base for provider connection settings, holding a database type, an accumulated flag
 * string and a name-to-value parameter table. Subclasses supply CreateType for cloning and
 * GetConnectionString for the ConnectionString property. ApplyFlag lets a subclass consume a flag
 * itself; otherwise SetFlag appends it to AdditionalFlags. ApplyParameters copies every stored
 * parameter into a working set.
 */
using System;
using System.Collections.Generic;
using Sage.AOF;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Base connection factory to allow providers to have their own connection object if needed
	/// </summary>
	public abstract class ConnectionInfo : IConnectionInfo
	{
		#region instance members...
		private string _dbType;
		private string _additionalflags = string.Empty;
		private Dictionary<string, object> _parameters = new Dictionary<string, object>();
		#endregion
		#region constructors...
		protected ConnectionInfo()
		{ }
		protected ConnectionInfo(string dbType)
		{
			this._dbType = dbType;
		}
		#endregion constructors...

		#region public properties...
		public IConnectionInfo Clone()
		{
			// Clone gets an empty instance from the subclass and then copies state into it; the
			// cast requires CreateType to return a ConnectionInfo subclass.
			IConnectionInfo clone = this.CreateType();
			this.SetInstanceData((ConnectionInfo)clone);
			return clone;
		}
		protected string AdditionalFlags
		{
			get{return _additionalflags;}
		}
		/// <summary>
		/// Copies the db type, AdditionalFlags and parameters, so the clone has the original's
		/// connection string.
		/// </summary>
		protected virtual void SetInstanceData(ConnectionInfo connectionInfo)
		{
			connectionInfo._dbType = this._dbType;
			connectionInfo._additionalflags = this._additionalflags;
			foreach(string parameterName in this._parameters.Keys)
			{
				connectionInfo.SetParameter(parameterName,this._parameters[parameterName]);
			}
		}
		#endregion public properties...

		#region protected methods...
		protected abstract IConnectionInfo CreateType();
		protected virtual bool ApplyFlag(string flagName, object flagValue)
		{
			return false;
		}
		#endregion protected methods...

		#region "old" Database class methods...
		public string DBType
		{
			get{return _dbType;}
		}

        public string ConnectionString
        {
            get { return GetConnectionString(); }
        }
		public void SetFlag(string flagName, object flagValue)
		{
			if(flagName != null && flagValue !=null && !ApplyFlag(flagName,flagValue))
			{
				// Example: SetFlag("Timeout", 30), when ApplyFlag returns false, appends
				// "Timeout=30;". A null name or value is ignored, and calling again with the same
				// name appends a second entry rather than replacing the first.
				_additionalflags += String.Format(System.Threading.Thread.CurrentThread.CurrentCulture, "{0}={1};",flagName,flagValue.ToString());
			}
		}
		#endregion "old" Database class methods...

		#region parameter management methods
		public void SetParameter(string parameterName, object parameterValue)
		{
			// Each parameter name holds a single value, and setting it again overwrites that
			// value.
			if(this._parameters.ContainsKey(parameterName))
			{
				this._parameters[parameterName] = parameterValue;
			}
			else
			{
				this._parameters.Add(parameterName,parameterValue);
			}
		}
		protected abstract string GetConnectionString();
		
		public void ApplyParameters(Sage.AOF.WorkingSet ws)
		{
			if(ws == null) return;
			foreach(string paramName in this._parameters.Keys)
			{
				ws.AddValue(paramName, this._parameters[paramName]);
			}
		}
		#endregion

	}
}
