// Stands in for System.Data.SqlServerCe.SqlCeDataAdapter (Microsoft SQL Server Compact): fills a DataSet table from a query on SQLite.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataAdapter : IDisposable
    {
        private readonly SqlCeCommand _selectCommand;

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            _selectCommand = selectCommand;
        }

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

        public void Dispose()
        {
        }
    }
}
