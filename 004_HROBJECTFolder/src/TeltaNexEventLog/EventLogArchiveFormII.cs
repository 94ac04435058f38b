using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Shows the archived events: all entries of the current log, archive markers left out, or of a log file
    /// archived when the log cycled; the newest first.
    /// </summary>
    public class EventLogArchiveFormII : Form
    {
        private readonly ComboBox _logFiles = new ComboBox();
        private readonly DataGridView _events = new DataGridView();

        public EventLogArchiveFormII()
        {
            _logFiles.DropDownStyle = ComboBoxStyle.DropDownList;
            _logFiles.Dock = DockStyle.Top;
            // Also fires when OnVisibleChanged sets the index, which loads the first entry.
            _logFiles.SelectedIndexChanged += delegate { ShowLogFile(); };

            _events.Dock = DockStyle.Fill;
            _events.ReadOnly = true;
            _events.AllowUserToAddRows = false;
            _events.AllowUserToDeleteRows = false;
            _events.RowHeadersVisible = false;
            _events.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;

            Text = "Event Log Archive";
            ClientSize = new Size(640, 360);
            Controls.Add(_events);
            // Added last, so it is docked first at the top and the fill grid takes the space below
            // it.
            Controls.Add(_logFiles);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                // Rebuilt on every showing, so archives made since the last one appear.
                _logFiles.Items.Clear();
                _logFiles.Items.Add(EventLog.FileBaseDBPath);
                // Only SQL Compact lists archive files; Access and SQL Server show just the
                // current log.
                if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
                {
                    List<string> archived = EventLog.GetArchiveFiles(Path.GetDirectoryName(EventLog.FileBaseDBPath));
                    archived.Reverse();
                    foreach (string file in archived)
                    {
                        _logFiles.Items.Add(file);
                    }
                }
                // Clear left the index at -1, so this always raises SelectedIndexChanged and fills
                // the grid.
                _logFiles.SelectedIndex = 0;
            }
        }

        private void ShowLogFile()
        {
            EventLogReader reader = new EventLogReader();
            DataSet raw = null;
            string file = (string)_logFiles.SelectedItem;
            if (EventLog._usingDBType == TeltaNexDbTypes.Access)
            {
                reader.AccessGetDataSource(file, ref raw);
            }
            else if (EventLog._usingDBType == TeltaNexDbTypes.SqlCompact)
            {
                reader.SqlCompactGetDataSource(file, ref raw);
            }
            else
            {
                // SQL Server data is read from the server; the selected item is not used.
                reader.SqlServerGetData(ref raw);
            }

            DataSet shown = EventTableSchemaConverter.ConvertedDataSet();
            // With nothing read, the grid still gets the empty converted table, replacing any
            // earlier rows.
            if (raw != null && raw.Tables.Contains("EventLog"))
            {
                DataTable table = shown.Tables["EventLog"];
                foreach (DataRow row in raw.Tables["EventLog"].Rows)
                {
                    DataRow newRow = table.NewRow();
                    EventTableSchemaConverter.CopyRowContent(row, newRow);
                    table.Rows.Add(newRow);
                }
            }
            _events.DataSource = shown.Tables["EventLog"];
        }
    }
}
