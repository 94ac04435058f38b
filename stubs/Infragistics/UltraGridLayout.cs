// Stands in for the layout types of Infragistics.Win.UltraWinGrid (Infragistics NetAdvantage for Windows Forms, no package
// to be had): DisplayLayout with its bands, columns, override settings and rows, over the WinForms grid of UltraGrid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    public enum AutoFitStyle { None, ResizeAllColumns, ExtendLastColumn }

    public enum GroupByMode { Default, Hour }

    public enum AllowAddNew { Default, No, Yes }

    public enum CellClickAction { Default, EditAndSelectText }

    public enum HeaderClickAction { Default, SortMulti }

    public enum ScrollBounds { ScrollToLastItem, ScrollToFill }

    public enum ScrollStyle { Deferred, Immediate }

    public enum ViewStyle { MultiBand, SingleBand }

    public enum ViewStyleBand { Vertical, OutlookGroupBy }

    public class UltraGridLayout
    {
        private readonly BandsCollection _bands = new BandsCollection();
        private readonly UltraGridOverride _override = new UltraGridOverride();
        private readonly GroupByBox _groupByBox = new GroupByBox();
        private readonly RowsCollection _rows;

        internal UltraGridLayout(UltraGrid grid)
        {
            _rows = new RowsCollection(grid);
        }

        public Appearance Appearance { get; set; }
        public AutoFitStyle AutoFitStyle { get; set; }
        public UIElementBorderStyle BorderStyle { get; set; }
        public Appearance CaptionAppearance { get; set; }
        public DefaultableBoolean CaptionVisible { get; set; }
        public int MaxColScrollRegions { get; set; }
        public int MaxRowScrollRegions { get; set; }
        public ScrollBounds ScrollBounds { get; set; }
        public ScrollStyle ScrollStyle { get; set; }
        public ViewStyle ViewStyle { get; set; }
        public ViewStyleBand ViewStyleBand { get; set; }

        public BandsCollection Bands
        {
            get { return _bands; }
        }

        /// <summary>
        /// The designer adds the bands through this one.
        /// </summary>
        public BandsCollection BandsSerializer
        {
            get { return _bands; }
        }

        public GroupByBox GroupByBox
        {
            get { return _groupByBox; }
        }

        public UltraGridOverride Override
        {
            get { return _override; }
        }

        public RowsCollection Rows
        {
            get { return _rows; }
        }
    }

    public class GroupByBox
    {
        public Appearance Appearance { get; set; }
        public Appearance BandLabelAppearance { get; set; }
        public UIElementBorderStyle BorderStyle { get; set; }
        public Appearance PromptAppearance { get; set; }
    }

    public class UltraGridOverride
    {
        public Appearance ActiveCellAppearance { get; set; }
        public Appearance ActiveRowAppearance { get; set; }
        public AllowAddNew AllowAddNew { get; set; }
        public DefaultableBoolean AllowDelete { get; set; }
        public DefaultableBoolean AllowUpdate { get; set; }
        public UIElementBorderStyle BorderStyleCell { get; set; }
        public UIElementBorderStyle BorderStyleRow { get; set; }
        public Appearance CardAreaAppearance { get; set; }
        public Appearance CellAppearance { get; set; }
        public CellClickAction CellClickAction { get; set; }
        public int CellPadding { get; set; }
        public Appearance GroupByRowAppearance { get; set; }
        public Appearance HeaderAppearance { get; set; }
        public HeaderClickAction HeaderClickAction { get; set; }
        public HeaderStyle HeaderStyle { get; set; }
        public Appearance RowAppearance { get; set; }
        public Appearance TemplateAddRowAppearance { get; set; }
    }

    public class BandsCollection
    {
        private readonly List<UltraGridBand> _bands = new List<UltraGridBand>();

        public int Count
        {
            get { return _bands.Count; }
        }

        public UltraGridBand this[int index]
        {
            get { return _bands[index]; }
        }

        public void Add(UltraGridBand band)
        {
            _bands.Add(band);
        }
    }

    public class UltraGridBand
    {
        private readonly ColumnsCollection _columns = new ColumnsCollection();

        public UltraGridBand(string key, int parentIndex)
        {
            Key = key;
        }

        public string Key { get; private set; }

        public ColumnsCollection Columns
        {
            get { return _columns; }
        }
    }

    public class ColumnsCollection
    {
        private readonly List<UltraGridColumn> _columns = new List<UltraGridColumn>();

        public UltraGridColumn this[string key]
        {
            get { return _columns.Find(delegate (UltraGridColumn c) { return c.Key == key; }); }
        }

        public bool Exists(string key)
        {
            return this[key] != null;
        }

        public void AddRange(object[] columns)
        {
            foreach (object column in columns)
            {
                _columns.Add((UltraGridColumn)column);
            }
        }
    }

    public class ColumnHeader
    {
        public int VisiblePosition { get; set; }
    }

    public class UltraGridColumn
    {
        private readonly ColumnHeader _header = new ColumnHeader();

        public UltraGridColumn(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
        public AutoCompleteMode AutoCompleteMode { get; set; }
        public GroupByMode GroupByMode { get; set; }
        public IComparer SortComparer { get; set; }

        /// <summary>
        /// .NET format string of the column's cells (set from the designer's resources).
        /// </summary>
        public string Format { get; set; }

        public ColumnHeader Header
        {
            get { return _header; }
        }
    }

    /// <summary>
    /// The grid's rows in the order they are shown.
    /// </summary>
    public class RowsCollection
    {
        private readonly UltraGrid _grid;

        internal RowsCollection(UltraGrid grid)
        {
            _grid = grid;
        }

        public int Count
        {
            get
            {
                _grid.Sync();
                return _grid.Rows.Count;
            }
        }

        public UltraGridRow this[int index]
        {
            get
            {
                _grid.Sync();
                return new UltraGridRow(_grid, _grid.Rows[index]);
            }
        }

        public object GetItem(int index)
        {
            return this[index];
        }
    }

    public class UltraGridRow
    {
        private readonly UltraGrid _grid;
        private readonly DataGridViewRow _row;
        private readonly CellsCollection _cells;

        internal UltraGridRow(UltraGrid grid, DataGridViewRow row)
        {
            _grid = grid;
            _row = row;
            _cells = new CellsCollection(row);
        }

        public CellsCollection Cells
        {
            get { return _cells; }
        }

        public bool Activated
        {
            get { return _grid.CurrentRow == _row; }
        }

        public bool Selected
        {
            get { return _row.Selected; }
            set { _row.Selected = value; }
        }

        public void Activate()
        {
            _grid.CurrentCell = _row.Cells[0];
        }
    }

    public class CellsCollection
    {
        private readonly DataGridViewRow _row;

        internal CellsCollection(DataGridViewRow row)
        {
            _row = row;
        }

        public UltraGridCell this[string key]
        {
            get { return new UltraGridCell(_row.Cells[key]); }
        }
    }

    public class UltraGridCell
    {
        private readonly DataGridViewCell _cell;

        internal UltraGridCell(DataGridViewCell cell)
        {
            _cell = cell;
        }

        public object Value
        {
            get { return _cell.Value; }
        }

        public string Text
        {
            get { return Convert.ToString(_cell.Value); }
        }
    }
}
