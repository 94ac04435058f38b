// Stands in for System.Data.SqlServerCe.SqlCeException, SqlCeErrorCollection and SqlCeError (Microsoft SQL Server Compact):
// the error a SQL CE call raises, with the engine's native error number.
using System;
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    [Serializable]
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception inner)
            : this(message, 0, inner)
        {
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
