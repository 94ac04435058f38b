// Stands in for System.Data.SqlServerCe.SqlCeConnection (Microsoft SQL Server Compact, a native Windows engine):
// an in-process connection to one database file, handed to SQLite through Mono.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        private readonly SqliteConnection _connection;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
            _connection = new SqliteConnection(ToSqlite(connectionString, true));
        }

        public string ConnectionString { get; private set; }

        public ConnectionState State
        {
            get { return _connection.State; }
        }

        internal SqliteConnection Sqlite
        {
            get { return _connection; }
        }

        public void Open()
        {
            try
            {
                _connection.Open();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(string.Format("The database file cannot be found. Check the path to the database. [ Data Source = {0} ]", DataSource(ConnectionString)), e);
            }
        }

        public void Close()
        {
            _connection.Close();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        internal static string DataSource(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object source;
            if (!builder.TryGetValue("Data Source", out source) || string.IsNullOrEmpty(source as string))
            {
                throw new ArgumentException("The connection string has no Data Source.");
            }
            return (string)source;
        }

        // SQL Server Compact flushes its file in the background, so SQLite need not wait for the disk on each commit.
        internal static string ToSqlite(string connectionString, bool failIfMissing)
        {
            return string.Format("Data Source={0};Version=3;Synchronous=Off;FailIfMissing={1};Default Timeout=30",
                DataSource(connectionString), failIfMissing);
        }
    }
}
