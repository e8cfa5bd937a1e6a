/*
 * Builds a new DataTable from a configured column array, optionally holding one starting row,
 * without touching the database. The class derives from Agent, not DataAgentBase, so it uses no
 * connection and applies no queued working-set changes. The table goes into an existing DataSet
 * named by ParentDataSetName, or into the working set under ResultingTableName.
 */
using System.Data;
using System.ComponentModel;
using Sage.AOF;
using Sage.Diagnostics;
using System.Globalization;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Summary description for GetTableBuilderDataAgent.
	/// </summary>
	[Category("Data"), Description("Creates an empty dataset for the given column collection")]
	public class GetTableBuilderDataAgent : Agent
	{
		#region instance members...
		/// <summary>
		/// No columns are set by default, so ResultingTableColumns must be set before activation.
		/// </summary>
		DataColumn[]				_resultingTableColumns	= null;
        object[]                    _initialRowColumnValues  = null;
		string						_resultingTableName		= "NewDataTable";
		string						_parentDataSetName		= "";
		#endregion instance members...


		#region constructors
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public GetTableBuilderDataAgent() { }
		#endregion constructors


		#region public properties...
		[Description("The name of the DataTable that is created by this command.  This will be used as the name of the table in the ParentDataSet or working set if no parent data set is specified.")]
		public string ResultingTableName	{
			get { 
				return this._resultingTableName; 
			}
			set { 
				this._resultingTableName = value; 
			}
		}

		[Description("A collection of data columns that will be added to the table")]
		public DataColumn[] ResultingTableColumns	{
			get { 
				return this._resultingTableColumns; 
			}
			set { 
				this._resultingTableColumns = value; 
			}
		}
		
        [Description("Optional: The name of the parent data set (in the working set) to which the resulting table will be added.  If the data set does not exist in the working set, it will be created.  If not unspecified, the table itself will be returned in the working set.")]
		public string ParentDataSetName	{
			get { 
				return this._parentDataSetName; 
			}
			set { 
				this._parentDataSetName = value; 
			}
		}
        [Description("Optional: Get or set the initial row's column values (no rows will be created if not set)")]
		public object[] InitialRowColumnValues	{
			get { 
				return this._initialRowColumnValues; 
			}
			set { 
				this._initialRowColumnValues = value; 
			}
		}

		#endregion public properties...
        
		#region overriden from Sage.AOF.Agent
		protected override void OnActivate() 
		{

            Diagnostics.ArgumentValidator.ValidateNonEmptyString(this.ResultingTableName, "ResultingTableName", this.GetType().Name);
            Diagnostics.ArgumentValidator.ValidateNonNullReference(this.ResultingTableColumns, "ResultingTableColumns", this.GetType().Name);
            // At least one column is required; an empty array fails here before any table is
            // built.
            Diagnostics.ArgumentValidator.ValidateMinIntegerValue(this.ResultingTableColumns.Length, "ResultingTableColumns.Length", this.GetType().Name,1);

            if (this.ParentDataSetName.Length > 0)
            {
                // Unlike the fetching agent, this one requires the parent DataSet to exist already
                // and does not create it.
                Diagnostics.ArgumentValidator.ValidateNonNullReference(workingSet.GetValue(this.ParentDataSetName),"ParentDataSet",this.GetType().Name);
            }

			//build the table
			DataTable resultingTable;
            
            resultingTable = new DataTable(this.ResultingTableName);
            resultingTable.Locale = CultureInfo.CurrentCulture;
            // A DataColumn belongs to at most one DataTable, so the configured column objects
            // become owned by this new table.
            resultingTable.Columns.AddRange(this.ResultingTableColumns);
            if (this.InitialRowColumnValues != null)
            {
                // Values map to columns by position. Example: columns {Id, Name} with values {1,
                // "A"} give one row with Id=1 and Name="A".
                resultingTable.Rows.Add(this.InitialRowColumnValues);
            }
            if (this.ParentDataSetName.Length > 0)
            {
                //add table to the parent data set
                DataSet set = (DataSet)workingSet.GetValue(this.ParentDataSetName);
                // Tables.Add throws DuplicateNameException if the set already holds a table of
                // this name.
                set.Tables.Add(resultingTable);
            }
            else
            {
                //add table to the working set
                workingSet.AddValue(this.ResultingTableName, resultingTable);
            }
        }
		#endregion overriden from Sage.AOF.Agent
	}
}
