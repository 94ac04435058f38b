/*
 * Shows event log entries in a grid bound to an UltraDataSource. A DataSet passed to
 * UpdateEventLogView is moved onto the UI thread, its rows are copied with renumbered sequence
 * values, and the grid's caption, active row and highlighting are then refreshed. HighlightErrors
 * stores the sequence numbers that UpdateGridView selects on each refresh. A right-click menu
 * opens the archive form or clears the log through the presenter. The Priority column gets a
 * custom comparer so that sorting puts "Low" first and "High" last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.TeltaNexEventLog.Interfaces;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    public partial class EventLogII : UserControl, IEventLogView
    {

        /// <summary>
        /// Cross thread call to update the data set
        /// </summary>
        /// <param name="diffDataSet"></param>
        private delegate void CopyDatasetDelegate(System.Data.DataSet diffDataSet);

        public delegate void highlightErrors(List<UInt32> errList);

        private EventLogPresenter _logPresenter = null;
        /// <summary>
        /// Running counter for the Sequence column. CopyQueriedData sets its starting value, and
        /// CopyRowContent hands out one value per copied row, counting down.
        /// </summary>
        private UInt64 _displaySequenceNumber = 0;
        /// <summary>
        /// Sequence numbers of rows to select. HighlightErrors refills it and UpdateGridView reads
        /// it.
        /// </summary>
        private List<UInt64> _highlightedEvents; 

        public EventLogII()
        {
            InitializeComponent();

            //create the view archive form if it doesn't already exist
            if (elaf == null) { elaf = new EventLogArchiveFormII(); }

            // show the details of a row on double click
            eventLogGrid.DoubleClickRow += new Infragistics.Win.UltraWinGrid.DoubleClickRowEventHandler(this.eventLogGrid_DoubleClickRow);
            // The designer hides the caption. It is turned on here so the "N Entries" text set in
            // UpdateGridView is visible.
            this.eventLogGrid.DisplayLayout.CaptionVisible = Infragistics.Win.DefaultableBoolean.True;

            _highlightedEvents = new List<ulong>();            

            _eventLogColumnSorter = new EventLogColumnSorter();
            // At construction the counter is still 0, so this check depends only on the designer
            // layout containing a Priority column.
            if (_displaySequenceNumber == 0 && eventLogGrid.DisplayLayout.Bands[0].Columns.Exists("Priority"))
            {
                eventLogGrid.DisplayLayout.Bands[0].Columns["Priority"].SortComparer = _eventLogColumnSorter;            
            }
            
        }

        public EventLogPresenter LogPresenter
        {
            get { return _logPresenter; }            
            set { _logPresenter = value; }
        }

        /// <summary>
        /// Replaces the stored list with a copy of the given numbers. With null the list is only
        /// emptied and the grid is not refreshed, so any earlier selection stays until the next
        /// UpdateGridView.
        /// </summary>
        public void HighlightErrors(List<UInt64> errorList)
        {
            _highlightedEvents.Clear();

            if (errorList == null)
            { return; }
            else
            {
                foreach (UInt64 seqNumber in errorList)
                {
                    _highlightedEvents.Add(seqNumber);
                }
            }
            
            UpdateGridView();
        }

        /// <summary>
        /// Cross thread call to update the data set
        /// </summary>
        /// <param name="diffDataSet"></param>
        public void UpdateEventLogView(DataSet diffDataSet)
        {
            // BeginInvoke posts the same call to the UI thread and returns without waiting. On
            // that thread InvokeRequired is false, so the call runs normally.
            if (this.InvokeRequired)
            {
                CopyDatasetDelegate callBack = new CopyDatasetDelegate(UpdateEventLogView);
                this.BeginInvoke(callBack, new object[] { diffDataSet });
                return;
            }

            // Copying comes first because the caption count and the highlighting in UpdateGridView
            // are read from the new rows.
            CopyQueriedData(diffDataSet);           

            UpdateGridView();
        }

        /// <summary>
        /// Builds a text block of the clicked row's cells, separated by carriage returns, and shows
        /// it in a modal EventLogDetail dialog. The Sequence value is not included.
        /// </summary>
        private void eventLogGrid_DoubleClickRow(object sender, EventArgs e)
        {
            Infragistics.Win.UltraWinGrid.DoubleClickRowEventArgs ugea = (Infragistics.Win.UltraWinGrid.DoubleClickRowEventArgs)e;
            Infragistics.Win.UltraWinGrid.UltraGridRow row = ugea.Row;
            if (ugea.Row.Cells != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("DateTime: {0}\r Address: {1}\r    Type: {2}\rCategory: {3}\rPriority: {4}\r    Name: {5}\r Details: {6}", new object[] { ((object)row.Cells["DateTime"].Value).ToString(),
                                                                                                                                                                  ((object)row.Cells["Address"].Value).ToString(),
                                                                                                                                                                  ((object)row.Cells["Type"].Value).ToString(),
                                                                                                                                                                  ((object)row.Cells["Category"].Value).ToString(),
                                                                                                                                                                  ((object)row.Cells["Priority"].Value).ToString(),
                                                                                                                                                                  ((object)row.Cells["Name"].Value).ToString(),
                                                                                                                                                                  ((object)row.Cells["Details"].Value).ToString()});
                EventLogDetail eld = new EventLogDetail(sb.ToString());
                eld.ShowDialog();
            }
        }
        
        /// <summary>
        /// Rebuilds the bound data source from the table "EventLog" of the given DataSet, replacing
        /// every existing row.
        /// </summary>
        private void CopyQueriedData(DataSet diffDataSet)
        {
            if (this.InvokeRequired)
            {
                CopyDatasetDelegate callBack = new CopyDatasetDelegate(CopyQueriedData);
                this.BeginInvoke(callBack, new object[] { diffDataSet });
                return;
            }

            try
            {
                // The starting number is the record count, less the archive marker when the marker
                // is above 1. With 500 records and a marker at 120, rows are numbered down from
                // 380. With a marker of 0 or 1 they start at 500. Three copied rows would then get
                // 380, 379 and 378.
                UInt64 archiveMarker = (UInt64)EventLogReader.GetSequenceNumberOfLastArchiveMarker();

                if (archiveMarker > (UInt64)1)
                {
                    _displaySequenceNumber = ((UInt64)EventLogReader.GetRecordCount() - archiveMarker);
                }
                else
                {
                    _displaySequenceNumber = (UInt64)EventLogReader.GetRecordCount();
                }

                // Clear existing rows
                if (_eventLogDataSource != null && _eventLogDataSource.Rows != null && _eventLogDataSource.Rows.Count > 0)
                { _eventLogDataSource.Rows.Clear(); }

                // If the table is missing, the exception reaches the outer catch after the grid
                // has already been cleared, so the grid is left empty.
                foreach (DataRow diffRow in diffDataSet.Tables["EventLog"].Rows)
                {
                    // NewRow gives a detached row with the table's schema. It is used only as a
                    // buffer and is never added to the table.
                    DataRow logRow = diffDataSet.Tables["EventLog"].NewRow();

                    CopyRowContent(diffRow, logRow);           

                    //Add the row to the bound control
                    try
                    {
                        lock(_eventLogDataSource)
                        {
                            // ItemArray values are passed by position, so the table's column order
                            // must match the data source band's order: Sequence, DateTime,
                            // Address, Type, Category, Priority, Name, Details. A failure here is
                            // logged and the loop moves on to the next row.
                            _eventLogDataSource.Rows.Add(false, logRow.ItemArray);
                        }
                    }
                    catch (Exception exc) { Logger.append(RenriRa.dumpException(exc), Logger.ERROR); }
                }
            }
            catch (Exception exc) { Logger.append(RenriRa.dumpException(exc), Logger.ERROR);}
        }

        /// <summary>
        /// Copies by column name, using the output row's table. The input row must have every
        /// non-Sequence column name, or the indexer throws. Sequence gets the current counter value
        /// and the counter then drops by one.
        /// </summary>
        protected void CopyRowContent(DataRow v_inRow, DataRow v_outRow)
        {
            if (v_inRow != null && v_outRow != null)
            {
                foreach(DataColumn dc in v_outRow.Table.Columns)
                {
                   if (dc.ColumnName != "Sequence")
                   {
                        v_outRow[dc] = v_inRow[dc.ColumnName];
                   }
                   else
                   {
                        v_outRow[dc] = _displaySequenceNumber--;
                   }
                }
            }
        }

        /// <summary>
        /// Refreshes the caption, the active row and the selection state. It re-posts itself to the
        /// UI thread when called from another thread.
        /// </summary>
        private void UpdateGridView()
        {
            if (this.InvokeRequired)
            {
                updateGrid method = new updateGrid(UpdateGridView);
                this.BeginInvoke(method);
                return;
            }

            try
            {
                this.eventLogGrid.Text = String.Format("{0} Entries", _eventLogDataSource.Rows.Count.ToString());

                //If the grid is populated and the first row isn't active, activate it
                if (_eventLogDataSource.Rows.Count > 0
                    && !this.eventLogGrid.DisplayLayout.Rows[0].Activated)
                {
                    this.eventLogGrid.DisplayLayout.Rows[0].Activate();
                }

                //If there are any highlighted events and the grid is populated...
                if (_eventLogDataSource.Rows.Count > 0
                    && _highlightedEvents.Count > 0)
                {
                    //Go through the displayed rows and highlight those which match sequence numbers to the list
                    for (int i = 0; i < this.eventLogGrid.DisplayLayout.Rows.Count; i++)
                    {
                        Infragistics.Win.UltraWinGrid.UltraGridRow row = (Infragistics.Win.UltraWinGrid.UltraGridRow)this.eventLogGrid.DisplayLayout.Rows.GetItem(i);
                        if (row.Cells != null)
                        {
                            // The sequence number is read back by parsing the cell's value text,
                            // then matched against the stored list.
                            ulong v_sequenceOfRow = ulong.Parse(row.Cells["Sequence"].Value.ToString());

                            if (this._highlightedEvents.Contains(v_sequenceOfRow))
                            {
                                //Highlight one that matches
                                this.eventLogGrid.DisplayLayout.Rows[i].Selected = true;
                            }
                            else
                            {
                                //Not in the list, remove the highlight if present
                                this.eventLogGrid.DisplayLayout.Rows[i].Selected = false;
                            }
                        }
                    }
                }

                this.eventLogGrid.Refresh();
            }
            catch (Exception exc) { Logger.append(RenriRa.dumpException(exc), Logger.ERROR);}
        }

        //Upon  right-click, bring up the 'View Archives' option
        private void eventLogGrid_MouseClick(object sender, MouseEventArgs e)
        {
            // Only the right button opens the menu, shown at the click position.
            if (e.Button == MouseButtons.Right) { veiwArchiveMenu.Show(this, e.X, e.Y); }
        }

        // Right-click menu 'View Archives' button event 
        private void veiwArchiveMenu_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (elaf != null) { elaf.ShowDialog(); }
        }

        // Right-click menu 'Clear Log' button event
        private void clearLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The order matters: the presenter clears the log first, then the local rows are
            // cleared under the same lock used when rows are added, and finally the caption is
            // refreshed to show 0 entries.
            _logPresenter.ClearLog();

            if (_eventLogDataSource != null) { lock (_eventLogDataSource) { _eventLogDataSource.Rows.Clear(); } }

            UpdateGridView();
        }

        // Right-click menu 'View Archives' button event
        private void viewArchiveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the single archive form, which is created in the constructor and disposed in
            // Dispose. The same instance is reused on each opening.
            if (elaf != null) { elaf.ShowDialog(); }
        }

        private void logButtonPreferencesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            
        }


        private EventLogArchiveFormII elaf;
        /// <summary>
        /// Signature used when UpdateGridView re-posts itself with BeginInvoke.
        /// </summary>
        private delegate void updateGrid();
        private EventLogColumnSorter _eventLogColumnSorter;

        public class EventLogColumnSorter : IComparer
        {

            public EventLogColumnSorter()
            {
                
            }

            /// <summary>
            /// Orders priority cells by text. Equal text gives 0, "Low" sorts below everything and
            /// "High" above everything, and any other pair uses string CompareTo. For example, Low
            /// vs Medium gives -1, Medium vs High gives -1, and High vs Medium gives 1. Arguments
            /// that are not grid cells are compared by their ToString text.
            /// </summary>
            public int Compare(object x, object y)
            {
                Infragistics.Win.UltraWinGrid.UltraGridCell c1 = x as Infragistics.Win.UltraWinGrid.UltraGridCell;
                Infragistics.Win.UltraWinGrid.UltraGridCell c2 = y as Infragistics.Win.UltraWinGrid.UltraGridCell;

                if (c1 != null && c2 != null)
                {
                    int iReturn;

                    if (c1.Text == c2.Text)
                    {
                        iReturn = 0;
                    }
                    else if (c1.Text == "Low" || c2.Text == "High")
                    {
                        iReturn = -1;
                    }                    
                    else if (c1.Text == "High" || c2.Text == "Low")
                    {
                        iReturn = 1; 
                    }
                    else
                    {
                        iReturn = c1.Text.CompareTo(c2.Text);
                    }
                       
                    return iReturn;
                }

                return x.ToString().CompareTo(y.ToString());
            }

        }
    }
}
