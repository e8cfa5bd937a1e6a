using System.Data;
using System.ComponentModel;
using Sage.AOF;
using Sage.Diagnostics;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Agent that allows a DataTable to be updated against the database based on the select statement used to originally retrieve the data
	/// </summary>
	[Category("Data"), Description("Updates the underlying database with data from a given data set based on a select statement originally issued to access the data")]
	public class UpdateFromDataTableAgent : DataAgentBase
	{
		#region inctance members...
		string _commandGroup = "";
		string _command		 = "";
		string _dataSetName  = "";
		string _dataTableName		 = "";
		#endregion instance members...


		#region constructors
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public UpdateFromDataTableAgent() : base() { }
		#endregion constructors


		#region public properties
		[Description("The command group on which the command will be issued")]
		public string CommandGroup {
			get { 
				return this._commandGroup; 
			}
			set { 
				this._commandGroup = value; 
			}
		}
		[Description("The data tier command to issue in the specified command group")]
		public string Command {
			get { 
				return this._command; 
			}
			set { 
				this._command = value; 
			}
		}
		[Description("Optional: The name of the data set to be obtained from the working set on activation.")]
		public string DataSetName {
			get { 
				return this._dataSetName; 
			}
			set { 
				this._dataSetName = value; 
			}
		}
		[Description("The name of the data data table to be obtained from the data set or working set on activation.")]
		public string DataTableName {
			get { 
				return this._dataTableName; 
			}
			set { 
				this._dataTableName = value; 
			}
		}
		#endregion	public properties


		#region overriden from DataAgentBase
		protected override void OnActivate()
		{
            ArgumentValidator.ValidateNonEmptyString(this.CommandGroup, "CommandGroup", this.GetType().Name);
            ArgumentValidator.ValidateNonEmptyString(this.Command, "Command", this.GetType().Name);
            // Required because the table is always looked up by this name, whether from a DataSet
            // or the working set.
            ArgumentValidator.ValidateNonEmptyString(this.DataTableName, "DataTableName", this.GetType().Name);
			base.OnActivate();
			
			DataTable gotTable = null;
			//get the table either from the dataset or the working set
			if(this.DataSetName.Length > 0)
			{
				DataSet gotDataSet = (DataSet)workingSet.GetValue(this.DataSetName);
				// Yields null if the set has no table with this name.
				gotTable = gotDataSet.Tables[this.DataTableName];
			}
			else
			{
				gotTable = (DataTable)workingSet.GetValue(this.DataTableName);
			}
			//the following should throw an exception if there is a problem
			Accessor.UpdateFromDataTable(this.CommandGroup,this.Command,gotTable,workingSet);
		}
		#endregion overriden from DataAgentBase
	}
}
