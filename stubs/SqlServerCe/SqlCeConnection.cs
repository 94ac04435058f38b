// Stands in for System.Data.SqlServerCe.SqlCeConnection (Microsoft SQL Server Compact, a native Windows engine):
// an in-process connection to one database file, handed to SQLite through Mono.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        private readonly SqliteConnection _connection = new SqliteConnection();

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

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
                _connection.ConnectionString = ToSqlite(ConnectionString, true);
                _connection.Open();
            }
            catch (SqliteException e)
            {
                string file = DataSource(ConnectionString);
                if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(file))))
                {
                    throw new SqlCeException(string.Format("The path is not valid. Check the directory for the database. [ Path = {0} ]", file), 25009, e);
                }
                throw new SqlCeException(string.Format("The database file cannot be found. Check the path to the database. [ Data Source = {0} ]", file), 25046, e);
            }
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(null, this);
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
            // SQL Server Compact reads "DataSource" as "Data Source"
            if (!builder.TryGetValue("Data Source", out source) && !builder.TryGetValue("DataSource", out source) || string.IsNullOrEmpty(source as string))
            {
                throw new ArgumentException("The connection string has no Data Source.");
            }
            return ExpandDataDirectory((string)source);
        }

        // |DataDirectory| is the application domain's "DataDirectory" or else its base folder; the path may use Windows' separator.
        private static string ExpandDataDirectory(string file)
        {
            const string DataDirectory = "|DataDirectory|";
            file = file.Replace('\\', Path.DirectorySeparatorChar);
            if (file.StartsWith(DataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                string root = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
                if (string.IsNullOrEmpty(root))
                {
                    root = AppDomain.CurrentDomain.BaseDirectory;
                }
                file = Path.Combine(root, file.Substring(DataDirectory.Length).TrimStart(Path.DirectorySeparatorChar));
            }
            return file;
        }

        // SQL Server Compact flushes its file in the background, so SQLite need not wait for the disk on each commit.
        internal static string ToSqlite(string connectionString, bool failIfMissing)
        {
            return string.Format("Data Source={0};Version=3;Synchronous=Off;FailIfMissing={1};Default Timeout=30",
                DataSource(connectionString), failIfMissing);
        }
    }
}
