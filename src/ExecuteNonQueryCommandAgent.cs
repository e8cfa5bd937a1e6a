/*
 * Runs a named command from a command group that returns no data, passing the whole working set to
 * the accessor as its value source.
 */
using System.ComponentModel;
using Sage.AOF;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Executes a command that does not return any data
	/// </summary>
	[Category("Data"), Description("Executes a database command that does not return any data, such as CREATE, INSERT, UPDATE, etc.")]
	public class ExecuteNonQueryCommandAgent : DataAgentBase
	{
		#region instance members...
        string _commandGroup = "";
		string _command = "";
		#endregion instance members...


		#region constructors
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public ExecuteNonQueryCommandAgent() : base() { }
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
		#endregion public properties


		#region overriden from Sage.AOF.Agent
		protected override void OnActivate()
		{
            ArgumentValidator.ValidateNonEmptyString(this.CommandGroup, "CommandGroup", this.GetType().Name);
            ArgumentValidator.ValidateNonEmptyString(this.Command, "Command", this.GetType().Name);
			// Validation runs before base activation, so the queued working-set changes are
			// applied only when both names are set, and they are applied before the command so
			// that it can see them.
			base.OnActivate();
			// Accessor joins the named transaction when its entries exist, and otherwise uses the
			// plain connection.
			Accessor.ExecuteNonQueryCommand(this.CommandGroup,this.Command,workingSet);
		}
		#endregion overriden from Sage.AOF.Agent
	}
}
