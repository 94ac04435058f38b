// Stands in for System.Data.SqlServerCe.SqlCeCommand, SqlCeParameterCollection and SqlCeParameter (Microsoft SQL Server Compact):
// runs SQL CE statements on SQLite, turning the few SQL CE words SQLite lacks into its own.
using System;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable
    {
        private static readonly Regex Identity = new Regex(@"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY", RegexOptions.IgnoreCase);
        // An identity column keyed by the table's own PRIMARY KEY(column) clause becomes SQLite's rowid.
        private static readonly Regex IdentityColumn = new Regex(@"\bINT\s+IDENTITY\b(\s*\(\s*\d+\s*,\s*\d+\s*\))?", RegexOptions.IgnoreCase);
        // The identity column of a table with no primary key ([bigint] IDENTITY(1,1) NOT NULL) becomes SQLite's rowid too.
        private static readonly Regex UnkeyedIdentity = new Regex(@"\[?\b(BIG)?INT\]?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s*NOT\s+NULL)?", RegexOptions.IgnoreCase);
        private static readonly Regex LastIdentity = new Regex(@"@@IDENTITY", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _command = new SqliteCommand();
        private readonly SqlCeParameterCollection _parameters;

        public SqlCeCommand()
        {
            _parameters = new SqlCeParameterCollection(_command);
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
            : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public SqlCeConnection Connection { get; set; }

        public string CommandText { get; set; }

        public SqlCeParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public object ExecuteScalar()
        {
            try
            {
                return Prepared().ExecuteScalar();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }

        public int ExecuteNonQuery()
        {
            try
            {
                return Prepared().ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }

        internal SqliteCommand Prepared()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("ExecuteScalar requires an open and available Connection.");
            }
            _command.Connection = Connection.Sqlite;
            string text = CommandText;
            if (text.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) < 0)
            {
                text = UnkeyedIdentity.Replace(text, "INTEGER PRIMARY KEY AUTOINCREMENT");
            }
            text = IdentityColumn.Replace(Identity.Replace(text, "INTEGER PRIMARY KEY AUTOINCREMENT"), "INTEGER");
            _command.CommandText = LastIdentity.Replace(text, "last_insert_rowid()");
            return _command;
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteCommand _command;

        internal SqlCeParameterCollection(SqliteCommand command)
        {
            _command = command;
        }

        public void Clear()
        {
            _command.Parameters.Clear();
        }

        public void AddWithValue(string parameterName, object value)
        {
            _command.Parameters.AddWithValue(parameterName, value);
        }

        public SqlCeParameter Add(string parameterName, object value)
        {
            SqlCeParameter p = new SqlCeParameter();
            p.ParameterName = parameterName;
            p.Sqlite.Value = value;
            return Add(p);
        }

        public SqlCeParameter Add(SqlCeParameter value)
        {
            _command.Parameters.Add(value.Sqlite);
            return value;
        }
    }

    public sealed class SqlCeParameter
    {
        internal readonly SqliteParameter Sqlite = new SqliteParameter();

        public string ParameterName
        {
            get { return Sqlite.ParameterName; }
            set { Sqlite.ParameterName = value; }
        }

        public string SourceColumn
        {
            get { return Sqlite.SourceColumn; }
            set { Sqlite.SourceColumn = value; }
        }

        public DataRowVersion SourceVersion
        {
            get { return Sqlite.SourceVersion; }
            set { Sqlite.SourceVersion = value; }
        }
    }
}
