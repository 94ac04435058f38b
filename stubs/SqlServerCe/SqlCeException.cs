// Stands in for System.Data.SqlServerCe.SqlCeException, SqlCeErrorCollection and SqlCeError (Microsoft SQL Server Compact):
// the error a SQL CE call raises, with the engine's native error number.
using System;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    [Serializable]
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception inner)
            : this(message, NativeErrorOf(inner as SqliteException), inner)
        {
        }

        // A file that holds no database, or not the table a query names (a file of an older schema), gets 25010: the number
        // SADatabase takes, with 25009 (no such folder), for a database it must replace with a new one. Other errors get none.
        private static int NativeErrorOf(SqliteException e)
        {
            if (e != null && (e.ErrorCode == SQLiteErrorCode.NotADatabase || e.Message.Contains("no such table")))
            {
                return 25010;
            }
            return 0;
        }

        public SqlCeException(string message, int nativeError, Exception inner)
            : base(message, inner)
        {
            Errors = new SqlCeErrorCollection(new SqlCeError(nativeError));
        }

        public SqlCeErrorCollection Errors { get; private set; }
    }

    [Serializable]
    public sealed class SqlCeErrorCollection
    {
        private readonly SqlCeError[] _errors;

        internal SqlCeErrorCollection(params SqlCeError[] errors)
        {
            _errors = errors;
        }

        public SqlCeError this[int index]
        {
            get { return _errors[index]; }
        }
    }

    [Serializable]
    public sealed class SqlCeError
    {
        internal SqlCeError(int nativeError)
        {
            NativeError = nativeError;
        }

        public int NativeError { get; private set; }
    }
}
