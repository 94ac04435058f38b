using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;

namespace Storage.Database.SADatabaseDataSetTableAdapters
{
    /// <summary>
    /// What each of the SA database's table adapters does for its table: Fill reads all its rows (replacing those held),
    /// Update writes the added, changed and deleted rows back by the table's key. The connection is the application's
    /// ArrayLookupTableConnectionString setting until SADatabase points it at another file.
    /// </summary>
    public class SADatabaseTableAdapter : Component
    {
        private readonly string _tableName;
        private readonly SqlCeDataAdapter _adapter;

        protected SADatabaseTableAdapter(string tableName)
        {
            _tableName = tableName;
            Connection = new SqlCeConnection(Storage.Properties.Settings.Default.ArrayLookupTableConnectionString);
            _adapter = new SqlCeDataAdapter(new SqlCeCommand("SELECT * FROM " + tableName, Connection));
        }

        internal SqlCeConnection Connection { get; private set; }

        public int Fill(DataTable dataTable)
        {
            dataTable.Clear();
            return _adapter.Fill(dataTable);
        }

        public int Update(DataTable dataTable)
        {
            if (_adapter.InsertCommand == null)
            {
                CreateCommands(dataTable);
            }
            return _adapter.Update(dataTable);
        }

        // INSERT of all columns but an identity key; UPDATE and DELETE of the row with the key the row was read with.
        private void CreateCommands(DataTable dataTable)
        {
            string key = dataTable.PrimaryKey[0].ColumnName;
            List<string> columns = dataTable.Columns.Cast<DataColumn>().Where(column => !column.AutoIncrement).Select(column => column.ColumnName).ToList();
            List<string> values = columns.Where(column => column != key).ToList();

            _adapter.InsertCommand = Command(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", _tableName,
                string.Join(", ", columns), string.Join(", ", columns.Select(column => "@" + column))), columns);
            _adapter.UpdateCommand = Command(string.Format("UPDATE {0} SET {1} WHERE {2} = @Original_{2}", _tableName,
                string.Join(", ", values.Select(column => column + " = @" + column)), key), values, key);
            _adapter.DeleteCommand = Command(string.Format("DELETE FROM {0} WHERE {1} = @Original_{1}", _tableName, key), new List<string>(), key);
        }

        private SqlCeCommand Command(string text, List<string> columns, string key = null)
        {
            SqlCeCommand command = new SqlCeCommand(text, Connection);
            foreach (string column in columns)
            {
                command.Parameters.Add(new SqlCeParameter { ParameterName = "@" + column, SourceColumn = column, SourceVersion = DataRowVersion.Current });
            }
            if (key != null)
            {
                command.Parameters.Add(new SqlCeParameter { ParameterName = "@Original_" + key, SourceColumn = key, SourceVersion = DataRowVersion.Original });
            }
            return command;
        }
    }
}
