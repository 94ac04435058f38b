// Stands in for System.Data.SqlServerCe.SqlCeEngine (Microsoft SQL Server Compact): creates a new, empty database file.
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            string file = SqlCeConnection.DataSource(_connectionString);
            if (File.Exists(file))
            {
                throw new SqlCeException(string.Format("File already exists. Try using a different database name. [ File name = {0} ]", file), null);
            }
            using (SqliteConnection connection = new SqliteConnection(SqlCeConnection.ToSqlite(_connectionString, false)))
            {
                connection.Open();
            }
        }

        public void Dispose()
        {
        }
    }
}
