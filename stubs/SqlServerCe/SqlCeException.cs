// Stands in for System.Data.SqlServerCe.SqlCeException (Microsoft SQL Server Compact): the error a SQL CE call raises.
using System;
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    [Serializable]
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
