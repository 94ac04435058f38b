using System;
using System.Data;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// The event table's rows as the program uses them: the database keeps Type, Category and Priority as numbers;
    /// ConvertedDataSet shows them by name, EnumDataSet holds them as the log enums.
    /// </summary>
    public static class EventTableSchemaConverter
    {
        /// <summary>
        /// The one table both data sets hold. Callers and CopyRowContent's rows must belong to a
        /// table of this name.
        /// </summary>
        public const string TABLE_NAME = "EventLog";

        /// <summary>
        /// Table "EventLog": Sequence, DateTime, Address, and Type, Category, Priority, Name, Details as text.
        /// </summary>
        public static DataSet ConvertedDataSet()
        {
            // Text columns, so a row copied in here shows Type, Category and Priority by member
            // name rather than by number.
            return Create(typeof(string), typeof(string), typeof(string));
        }

        /// <summary>
        /// Table "EventLog": Type, Category and Priority typed as logType, logCategory and logPriority.
        /// </summary>
        public static DataSet EnumDataSet()
        {
            return Create(typeof(logType), typeof(logCategory), typeof(logPriority));
        }

        /// <summary>
        /// Copies the columns the two rows share, converting each value to the target column's type.
        /// </summary>
        public static void CopyRowContent(DataRow from, DataRow to)
        {
            // Walks the target's columns, so a column only the source has is dropped, and a column
            // only the target has keeps its current value.
            foreach (DataColumn column in to.Table.Columns)
            {
                if (!from.Table.Columns.Contains(column.ColumnName))
                {
                    continue;
                }
                object value = from[column.ColumnName];
                // A DataRow cell holds DBNull rather than null, so both kinds of missing value are
                // stored as DBNull.
                if (value == null || value is DBNull)
                {
                    to[column] = DBNull.Value;
                }
                else if (column.DataType.IsEnum)
                {
                    // Text is parsed by member name, and an unknown name throws ArgumentException.
                    // A number goes through Int32, so a value beyond its range throws
                    // OverflowException. Example: Type 1 into a logType column gives Warning.
                    to[column] = value is string ? Enum.Parse(column.DataType, (string)value) : Enum.ToObject(column.DataType, Convert.ToInt32(value));
                }
                else if (column.DataType == typeof(string) && EnumOf(column.ColumnName) != null && !(value is string))
                {
                    // A numeric Type, Category or Priority bound for a text column becomes its
                    // member name, so Priority 2 becomes "Low". A number with no member keeps its
                    // digits, so 99 becomes "99".
                    to[column] = Enum.ToObject(EnumOf(column.ColumnName), Convert.ToInt32(value)).ToString();
                }
                else
                {
                    // Any other value, text into a text column included, goes through
                    // Convert.ChangeType. A value that cannot convert throws, and the columns
                    // copied before it stay written.
                    to[column] = Convert.ChangeType(value, column.DataType);
                }
            }
        }

        /// <summary>
        /// Only these three column names count as enum columns. Any other name gives null, which
        /// CopyRowContent reads as a plain column.
        /// </summary>
        private static Type EnumOf(string columnName)
        {
            switch (columnName)
            {
                case "Type": return typeof(logType);
                case "Category": return typeof(logCategory);
                case "Priority": return typeof(logPriority);
                default: return null;
            }
        }

        /// <summary>
        /// CopyRowContent matches columns by name, so renaming a column here stops it from being
        /// copied between the two kinds of data set.
        /// </summary>
        private static DataSet Create(Type type, Type category, Type priority)
        {
            DataSet ds = new DataSet();
            DataTable table = ds.Tables.Add(TABLE_NAME);
            table.Columns.Add("Sequence", typeof(ulong));
            table.Columns.Add("DateTime", typeof(DateTime));
            table.Columns.Add("Address", typeof(int));
            table.Columns.Add("Type", type);
            table.Columns.Add("Category", category);
            table.Columns.Add("Priority", priority);
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Details", typeof(string));
            return ds;
        }
    }
}
