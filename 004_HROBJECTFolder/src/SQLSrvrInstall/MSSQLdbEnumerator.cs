using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.SQLSrvrInstall
{
    /// <summary>
    /// Builds the connect string for the kind of database the event log uses.
    /// </summary>
    public static class MSSQLdbEnumerator
    {
        public const string SYSTEM_ARCHITECT_DATABASE = "System Architect";

        public static string ConnectStringFromCredentials(DBCredentials credentials, string server)
        {
            // Access and SQL Compact use DatabasePath as a file and ignore server; any other type
            // goes to SQL Server.
            switch (EventLog._usingDBType)
            {
                case TeltaNexDbTypes.Access:
                    return string.Format(EventLog.ACCESSDB_CONNECT_STRING, credentials.DatabasePath);
                case TeltaNexDbTypes.SqlCompact:
                    return string.Format("Data Source={0};", credentials.DatabasePath);
                default:
                    return SqlServerConnectString(credentials, server);
            }
        }

        public static string SqlServerConnectString(DBCredentials credentials, string server)
        {
            // An empty or null DatabasePath selects the System Architect database.
            string database = string.IsNullOrEmpty(credentials.DatabasePath) ? SYSTEM_ARCHITECT_DATABASE : credentials.DatabasePath;
            if (credentials.Trusted)
            {
                // A five-second timeout limits how long a probe waits for an absent server.
                return string.Format("Data Source={0};Initial Catalog={1};Integrated Security=SSPI;Connect Timeout=5;", server, database);
            }
            return string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};Connect Timeout=5;", server, database, credentials.UserName, credentials.Password);
        }
    }
}
