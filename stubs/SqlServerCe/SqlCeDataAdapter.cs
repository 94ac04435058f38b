// Stands in for System.Data.SqlServerCe.SqlCeDataAdapter (Microsoft SQL Server Compact): fills a DataSet table from a query on SQLite
// and writes a table's added, changed and deleted rows back with its insert, update and delete commands.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataAdapter : IDisposable
    {
        private readonly SqlCeCommand _selectCommand;
        private readonly SqliteDataAdapter _adapter = new SqliteDataAdapter();

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            _selectCommand = selectCommand;
        }

        public SqlCeCommand InsertCommand { get; set; }

        public SqlCeCommand UpdateCommand { get; set; }

        public SqlCeCommand DeleteCommand { get; set; }

        public int Fill(DataSet dataSet, string srcTable)
        {
            try
            {
                SqliteDataAdapter adapter = new SqliteDataAdapter(_selectCommand.Prepared());
                return adapter.Fill(dataSet, srcTable);
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }

        public int Fill(DataTable dataTable)
        {
            return Run(adapter => adapter.Fill(dataTable));
        }

        public int Update(DataTable dataTable)
        {
            return Run(adapter => adapter.Update(dataTable));
        }

        // As any data adapter does, opens a closed connection for the work and closes it again.
        private int Run(Func<SqliteDataAdapter, int> work)
        {
            SqlCeConnection connection = _selectCommand.Connection;
            bool wasOpen = connection.State == ConnectionState.Open;
            if (!wasOpen)
            {
                connection.Open();
            }
            try
            {
                _adapter.SelectCommand = _selectCommand.Prepared();
                _adapter.InsertCommand = InsertCommand == null ? null : InsertCommand.Prepared();
                _adapter.UpdateCommand = UpdateCommand == null ? null : UpdateCommand.Prepared();
                _adapter.DeleteCommand = DeleteCommand == null ? null : DeleteCommand.Prepared();
                return work(_adapter);
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
            finally
            {
                if (!wasOpen)
                {
                    connection.Close();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
