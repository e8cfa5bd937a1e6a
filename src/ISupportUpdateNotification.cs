/*
 * Lets a type expose row-updating and row-updated events, through delegates that take the ADO.NET
 * RowUpdatingEventArgs and RowUpdatedEventArgs base classes.
 */
using System.Data.Common;

namespace Sage.Data.AOF
{
	public delegate void RowUpdatedHandler(object sender, RowUpdatedEventArgs e) ;
	public delegate void RowUpdatingHandler(object sender, RowUpdatingEventArgs e) ;
	/// <summary>
	/// Summary description for ISupportUpdateNotification.
	/// </summary>
	public interface ISupportUpdateNotification
	{
		event RowUpdatingHandler RowUpdating ;
		event RowUpdatedHandler RowUpdated ;

	}
}
