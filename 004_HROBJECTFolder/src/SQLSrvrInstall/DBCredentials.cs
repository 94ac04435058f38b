namespace TELTANEX.VALRIBEX.SQLSrvrInstall
{
    /// <summary>
    /// A login to the event log's database: user and password (or the Windows login when trusted),
    /// and the database: a file for SQL Server Compact and Access, a database name for SQL Server.
    /// </summary>
    public class DBCredentials
    {
        /// <summary>
        /// Credentials for a file database.
        /// </summary>
        public DBCredentials(string userName, string password, bool trusted, string fileDBPath)
        {
            // Both constructors land here; DatabasePath is a file path or a database name
            // depending on which one was used.
            UserName = userName;
            Password = password;
            Trusted = trusted;
            DatabasePath = fileDBPath;
        }

        /// <summary>
        /// Credentials for a SQL Server database.
        /// </summary>
        public DBCredentials(string dbPath, string userName, string password, bool trusted)
            : this(userName, password, trusted, dbPath)
        {
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// When true, the SQL Server connect string and the SQLCMD login ignore UserName and
        /// Password.
        /// </summary>
        public bool Trusted { get; private set; }

        public string DatabasePath { get; private set; }
    }
}
