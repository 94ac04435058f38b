// Stands in for Infragistics.Win.UltraWinDataSource (Infragistics NetAdvantage for Windows Forms, no package to be had):
// UltraDataSource keeps rows in memory under one band of typed columns; a grid bound to it shows them.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Infragistics.Win.UltraWinDataSource
{
    public class UltraDataSource : Component, ISupportInitialize
    {
        private readonly UltraDataBand _band = new UltraDataBand();
        private readonly UltraDataRowsCollection _rows;

        public UltraDataSource(IContainer container)
        {
            container.Add(this);
            _rows = new UltraDataRowsCollection(_band);
        }

        public bool AllowAdd { get; set; }

        public bool AllowDelete { get; set; }

        public UltraDataBand Band
        {
            get { return _band; }
        }

        public UltraDataRowsCollection Rows
        {
            get { return _rows; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class UltraDataBand
    {
        private readonly UltraDataColumnsCollection _columns = new UltraDataColumnsCollection();

        public UltraDataColumnsCollection Columns
        {
            get { return _columns; }
        }
    }

    public class UltraDataColumnsCollection : List<UltraDataColumn>
    {
        public void AddRange(object[] columns)
        {
            foreach (object column in columns)
            {
                Add((UltraDataColumn)column);
            }
        }
    }

    public class UltraDataColumn
    {
        public UltraDataColumn(string key)
        {
            Key = key;
            DataType = typeof(string);
        }

        public string Key { get; private set; }
        public Type DataType { get; set; }
        public object DefaultValue { get; set; }
        public DefaultableBoolean ReadOnly { get; set; }
    }

    /// <summary>
    /// The rows, each an array of cell values in column order; Version changes with every change so a grid knows to redraw.
    /// </summary>
    public class UltraDataRowsCollection
    {
        private readonly UltraDataBand _band;
        private readonly List<object[]> _rows = new List<object[]>();

        internal UltraDataRowsCollection(UltraDataBand band)
        {
            _band = band;
        }

        public int Version { get; private set; }

        public int Count
        {
            get { return _rows.Count; }
        }

        public object[] this[int index]
        {
            get { return _rows[index]; }
        }

        public void Add(bool insertAtTop, object[] cellValues)
        {
            object[] row = new object[_band.Columns.Count];
            for (int i = 0; i < row.Length; i++)
            {
                UltraDataColumn column = _band.Columns[i];
                object value = i < cellValues.Length ? cellValues[i] : null;
                row[i] = (value == null || value is DBNull) ? column.DefaultValue : Convert.ChangeType(value, column.DataType);
            }
            _rows.Insert(insertAtTop ? 0 : _rows.Count, row);
            Version++;
        }

        public void Clear()
        {
            _rows.Clear();
            Version++;
        }
    }
}
