/*
 * Fetches a DataTable by command group and command, renames it to ResultingTableName, and
 * publishes it in one of two ways. When ParentDataSetName is set, the table goes into that DataSet
 * in the working set, and the set is created on first use. Otherwise the table is stored in the
 * working set under its own name.
 */
using System;
using System.Data;
using System.ComponentModel;
using Sage.AOF;
using Sage.Diagnostics;
using System.Globalization;

namespace Sage.Data.AOF
{
	/// <summary>
	/// Agent that creates a table and places it in the working set based on a provider's command groups and commands
	/// </summary>	
	[Category("Data"), Description("Gets a DataTable from the underlying DataAccessor for the specified command and commandGroup")]
	public class GetDataAgent : DataAgentBase
	{
		#region instance members...
		private string _commandGroup = "";
		private string _command = "";
		/// <summary>
		/// The default name applies when none is configured, so two agents left on the default
		/// would publish under the same key.
		/// </summary>
		private string _resultingTableName = "NewDataTable";
		private string _parentDataSetName = "";
		#endregion instance members...


		#region constructor(s)
		/// <summary>
		/// Default constructor for this agent
		/// </summary>
		public GetDataAgent() : base() { }
		#endregion constructor(s)


		#region public properties...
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
		[Description("The name of the DataTable that is returned from the call to the data tier.  This will be used as the name of the table in the ParentDataSet or working set if no parent data set is specified.")]
		public string ResultingTableName	{
			get { 
				return this._resultingTableName; 
			}
			set { 
				this._resultingTableName = value; 
			}
		}
		[Description("The name of the parent data set (in the working set) to which the resulting table will be added.  If the data set does not exist in the working set, it will be created.  If not unspecified, the table itself will be returned in the working set.")]
		public string ParentDataSetName	{
			get { 
				return this._parentDataSetName; 
			}
			set { 
				this._parentDataSetName = value; 
			}
		}
		#endregion public properties...

		#region overriden from Sage.AOF.Agent
        protected override void OnActivate()
        {
            ArgumentValidator.ValidateNonEmptyString(this.CommandGroup, "CommandGroup", this.GetType().Name);
            ArgumentValidator.ValidateNonEmptyString(this.Command, "Command", this.GetType().Name);
            ArgumentValidator.ValidateNonEmptyString(this.ResultingTableName, "ResultingTableName", this.GetType().Name);
        
            base.OnActivate();
            DataTable gotTable = Accessor.GetDataTable(this.CommandGroup, this.Command, workingSet);
            // The rename happens before any DataSet insertion, because tables in a DataSet are
            // found by name.
            gotTable.TableName = this.ResultingTableName;

            if (this.ParentDataSetName.Length > 0)
            {
                // A DataTable can belong to only one DataSet, so it is detached from any set it
                // came back in before joining the parent set.
                RemoveTableFromParentDataSet(gotTable);

                DataSet theSet;
                // The first agent to name a parent set creates it with the current culture, and
                // later agents with the same name add their tables to that same set.
                if (workingSet.Contains(this.ParentDataSetName) == false)
                {
                    theSet = new DataSet(ParentDataSetName);
                    theSet.Locale = CultureInfo.CurrentCulture;
                    workingSet.AddValue(this.ParentDataSetName, theSet);
                }
                theSet = (DataSet)workingSet.GetValue(this.ParentDataSetName);
                // DataSet.Tables.Add throws DuplicateNameException if the set already holds a
                // table with this name.
                theSet.Tables.Add(gotTable);
            }
            else
            {
                //add table to the working set
                workingSet.AddValue(this.ResultingTableName, gotTable);
            }
        }
		#endregion overriden from Sage.AOF.Agent

        #region privates
        private static void RemoveTableFromParentDataSet(DataTable dt)
        {
            DataSet ds = dt.DataSet;
            if (ds != null)
            {
                // CanRemove is false when, for example, relations or constraints in the set still
                // refer to the table; that case raises a DataException with a localized message
                // instead.
                if (ds.Tables.CanRemove(dt))
                    ds.Tables.Remove(dt);
                else
                    throw new DataException(StringTable.GetString("CantRemoveTableFromDataSet"));
            }
        }        
        #endregion
	}
}
