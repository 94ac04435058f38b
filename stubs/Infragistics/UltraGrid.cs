// Stands in for Infragistics.Win.UltraWinGrid.UltraGrid (Infragistics NetAdvantage for Windows Forms, no package to be had):
// a read-only WinForms DataGridView that shows the rows of its UltraDataSource, sorts on a header click (with the
// column's SortComparer when it has one) and raises DoubleClickRow.
using System;
using System.Collections;
using System.Windows.Forms;
using Infragistics.Win.UltraWinDataSource;

namespace Infragistics.Win.UltraWinGrid
{
    public delegate void DoubleClickRowEventHandler(object sender, DoubleClickRowEventArgs e);

    public class DoubleClickRowEventArgs : EventArgs
    {
        public DoubleClickRowEventArgs(UltraGridRow row)
        {
            Row = row;
        }

        public UltraGridRow Row { get; private set; }
    }

    public class UltraGrid : DataGridView
    {
        private readonly UltraGridLayout _layout;
        private object _dataSource;
        private int _shownVersion = -1;
        private string _sortColumn;
        private bool _sortDescending;

        public UltraGrid()
        {
            _layout = new UltraGridLayout(this);
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            ReadOnly = true;
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        }

        public event DoubleClickRowEventHandler DoubleClickRow;

        public UltraGridLayout DisplayLayout
        {
            get { return _layout; }
        }

        public new object DataSource
        {
            get { return _dataSource; }
            set
            {
                _dataSource = value;
                _shownVersion = -1;
            }
        }

        public new string DataMember { get; set; }

        public override void Refresh()
        {
            Sync();
            base.Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Sync();
            base.OnPaint(e);
        }

        protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
        {
            base.OnCellDoubleClick(e);
            if (e.RowIndex >= 0 && DoubleClickRow != null)
            {
                DoubleClickRow(this, new DoubleClickRowEventArgs(new UltraGridRow(this, Rows[e.RowIndex])));
            }
        }

        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnColumnHeaderMouseClick(e);
            if (_layout.Override.HeaderClickAction == HeaderClickAction.SortMulti && e.ColumnIndex >= 0)
            {
                string name = Columns[e.ColumnIndex].Name;
                _sortDescending = name == _sortColumn && !_sortDescending;
                _sortColumn = name;
                SortRows();
            }
        }

        /// <summary>
        /// Shows the data source's rows again when they changed since last shown.
        /// </summary>
        internal void Sync()
        {
            UltraDataSource source = _dataSource as UltraDataSource;
            if (source == null || source.Rows.Version == _shownVersion)
            {
                return;
            }
            _shownVersion = source.Rows.Version;
            if (Columns.Count == 0)
            {
                MakeColumns(source);
            }
            Rows.Clear();
            for (int i = 0; i < source.Rows.Count; i++)
            {
                Rows.Add(source.Rows[i]);
            }
            if (_sortColumn != null)
            {
                SortRows();
            }
        }

        private void MakeColumns(UltraDataSource source)
        {
            UltraGridBand band = _layout.Bands.Count > 0 ? _layout.Bands[0] : null;
            foreach (UltraDataColumn dataColumn in source.Band.Columns)
            {
                DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
                column.Name = dataColumn.Key;
                column.HeaderText = dataColumn.Key;
                column.ValueType = dataColumn.DataType;
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
                if (band != null && band.Columns.Exists(dataColumn.Key) && band.Columns[dataColumn.Key].Format != null)
                {
                    column.DefaultCellStyle.Format = band.Columns[dataColumn.Key].Format;
                }
                Columns.Add(column);
            }
            if (band != null)
            {
                foreach (DataGridViewColumn column in Columns)
                {
                    if (band.Columns.Exists(column.Name))
                    {
                        column.DisplayIndex = Math.Min(band.Columns[column.Name].Header.VisiblePosition, Columns.Count - 1);
                    }
                }
            }
            if (_layout.AutoFitStyle == AutoFitStyle.ExtendLastColumn && Columns.Count > 0)
            {
                DataGridViewColumn last = Columns[0];
                foreach (DataGridViewColumn column in Columns)
                {
                    if (column.DisplayIndex > last.DisplayIndex)
                    {
                        last = column;
                    }
                }
                last.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
            Appearance active = _layout.Override.ActiveRowAppearance;
            if (active != null)
            {
                DefaultCellStyle.SelectionBackColor = active.BackColor;
                DefaultCellStyle.SelectionForeColor = active.ForeColor;
            }
        }

        private void SortRows()
        {
            UltraGridBand band = _layout.Bands.Count > 0 ? _layout.Bands[0] : null;
            IComparer comparer = band != null && band.Columns.Exists(_sortColumn) ? band.Columns[_sortColumn].SortComparer : null;
            Sort(new RowComparer(_sortColumn, comparer, _sortDescending));
            Columns[_sortColumn].HeaderCell.SortGlyphDirection = _sortDescending ? SortOrder.Descending : SortOrder.Ascending;
        }

        private class RowComparer : IComparer
        {
            private readonly string _column;
            private readonly IComparer _cellComparer;
            private readonly bool _descending;

            public RowComparer(string column, IComparer cellComparer, bool descending)
            {
                _column = column;
                _cellComparer = cellComparer;
                _descending = descending;
            }

            public int Compare(object x, object y)
            {
                DataGridViewCell a = ((DataGridViewRow)x).Cells[_column];
                DataGridViewCell b = ((DataGridViewRow)y).Cells[_column];
                int result = _cellComparer != null
                    ? _cellComparer.Compare(new UltraGridCell(a), new UltraGridCell(b))
                    : Comparer.Default.Compare(a.Value, b.Value);
                return _descending ? -result : result;
            }
        }
    }
}
