using System.Collections.Generic;

using System.Windows.Forms;

using Infragistics.Win.UltraWinGrid;
using Infragistics.Win;

using System.Data;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog.Interfaces
{
	/// <summary>
	/// The View interface for the DB events view - provides the visualization glue to the EventLogPresenter.
	/// </summary>
	public interface IEventLogView
    {
        void UpdateEventLogView(DataSet diffDataSet);

        void HighlightErrors(List<ulong> errorList);

        /// <summary>
        /// Read-write, so a presenter can be attached to the view after the view is constructed.
        /// </summary>
        EventLogPresenter LogPresenter
        {
            get;
            set;
        }
    }
}
