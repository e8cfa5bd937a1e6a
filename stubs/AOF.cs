// Stand-in for the framework's Sage.AOF assembly, which can't be had: the working set and the
// agent base classes, with only the members that Sage.Data.AOF calls.
using System;
using System.Collections.Generic;

namespace Sage.AOF
{
	/// <summary>
	/// Named values shared by the agents of one activation.
	/// </summary>
	public class WorkingSet
	{
		readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public WorkingSet() { }

		/// <summary>
		/// Stores the value under the name, replacing any value already there.
		/// </summary>
		public void AddValue(string name, object value)
		{
			_values[name] = value;
		}

		public void SetValue(string name, object value)
		{
			_values[name] = value;
		}

		/// <summary>
		/// Returns null for an absent name.
		/// </summary>
		public object GetValue(string name)
		{
			object value;
			_values.TryGetValue(name, out value);
			return value;
		}

		public bool Contains(string name)
		{
			return _values.ContainsKey(name);
		}

		/// <summary>
		/// Throws ArgumentException for an absent name.
		/// </summary>
		public void RemoveValue(string name)
		{
			if(!_values.Remove(name))
				throw new ArgumentException("The working set holds no value named " + name, "name");
		}
	}

	public interface IAgent
	{
		void Activate(WorkingSet workingSet);
	}

	public delegate void OnActivateErrorEventHandler(object sender, OnAgentErrorEventArgs args);

	public class OnAgentErrorEventArgs : EventArgs
	{
		public OnAgentErrorEventArgs(WorkingSet workingSet, Exception error)
		{
			WorkingSet = workingSet;
			Error = error;
		}

		public WorkingSet WorkingSet { get; private set; }
		public Exception Error { get; private set; }
	}

	public class Agent : IAgent
	{
		protected WorkingSet workingSet;
		string _instanceName;

		public event OnActivateErrorEventHandler ActivationError;

		/// <summary>
		/// The type's name unless set.
		/// </summary>
		public string InstanceName
		{
			get { return _instanceName != null ? _instanceName : GetType().Name; }
			set { _instanceName = value; }
		}

		/// <summary>
		/// Runs OnActivate on the working set; an error is reported through ActivationError
		/// and then rethrown.
		/// </summary>
		public void Activate(WorkingSet workingSet)
		{
			this.workingSet = workingSet;
			try
			{
				OnActivate();
			}
			catch(Exception e)
			{
				if(ActivationError != null)
					ActivationError(this, new OnAgentErrorEventArgs(workingSet, e));
				throw;
			}
		}

		protected virtual void OnActivate() { }
	}

	/// <summary>
	/// Activates its sub agents in order on the same working set.
	/// </summary>
	public class CompositeAgent : Agent
	{
		readonly List<IAgent> _subAgents = new List<IAgent>();

		public List<IAgent> SubAgents
		{
			get { return _subAgents; }
		}

		protected override void OnActivate()
		{
			foreach(IAgent agent in _subAgents)
				agent.Activate(workingSet);
		}
	}

	public static class Constants
	{
		/// <summary>Working set key of a DataRow whose columns feed a command's parameters.</summary>
		public const string ParameterRow = "ParameterRow";
		/// <summary>Exception.Data key of the provider's configured exception handler.</summary>
		public const string DataAccessExceptionHandler = "DataAccessExceptionHandler";
	}
}
