/*
 * Runs a command that yields a single value and stores that value in the working set under
 * ResultingObjectName. The command group and command select the command, and the whole working set
 * is passed to the accessor as its value source. As with the other data agents, Accessor decides
 * whether the call joins a named transaction or uses the plain connection.
 */
using System.ComponentModel;
using Sage.AOF;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Agent that creates a scalar and places it in the working set based on a provider's command groups and commands
	/// </summary>
	[Category("Data"), Description("Gets the first column in the first row in the data set from the underlying DataAccessor for the specified command and commandGroup")]
	public class GetScalarDataAgent : DataAgentBase
	{
		#region instance members...
        string _commandGroup        = "";
		string _command				= "";
		/// <summary>
		/// This default key is used when no name is configured.
		/// </summary>
		string _resultingObjectName	= "NewObject";
		#endregion instance members...


		#region constructors
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public GetScalarDataAgent() : base() { }
		#endregion constructors


		#region public properties
		[Description("The command group on which the command will be issued")]
		public string CommandGroup 
		{
			get { return this._commandGroup; }
			set { this._commandGroup = value; }
		}
		[Description("The data tier command to issue in the specified command group")]
		public string Command 
		{
			get { return this._command; }
			set { this._command = value; }
		}
		[Description("The name that will be used for the return parameter when it is added to the working set")]
		public string ResultingObjectName {
			get { 
				return this._resultingObjectName; 
			}
			set { 
				this._resultingObjectName = value; 
			}
		}
		#endregion public properties


		#region overriden from Sage.AOF.Agent
        protected override void OnActivate()
        {
            Diagnostics.ArgumentValidator.ValidateNonEmptyString(this.CommandGroup, "CommandGroup", this.GetType().Name);
            Diagnostics.ArgumentValidator.ValidateNonEmptyString(this.Command, "Command", this.GetType().Name);
            // All three names are checked before base.OnActivate, so a misconfigured agent leaves
            // the queued working-set changes unapplied.
            Diagnostics.ArgumentValidator.ValidateNonEmptyString(this.ResultingObjectName, "ResultingObjectName", this.GetType().Name);

            base.OnActivate();
            object gotVal = Accessor.ExecuteScalarCommand(this.CommandGroup, this.Command, workingSet);
            // The value is stored exactly as the accessor returned it, with no type conversion.
            workingSet.AddValue(this.ResultingObjectName, gotVal);
        }
		#endregion overriden from Sage.AOF.Agent
	}
}
