using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.SQLSrvrInstall
{
    /// <summary>
    /// Installs SQL Server Express with its setup program shipped beside the application, and makes the
    /// System Architect database and its event log table with SQLCMD. Methods returning int give an InstallErrors code.
    /// </summary>
    public class EmbeddedInstall
    {
        public const string SETUP_PROGRAM = "SQLEXPR32.EXE";
        public const string SQLCMD_PROGRAM = "SQLCMD.EXE";
        public const string INSTANCE_NAME = "SQLEXPRESS";
        private const string INSTALL_ARGUMENTS = "/qb ADDLOCAL=SQL_Engine INSTANCENAME=SQLEXPRESS SECURITYMODE=SQL DISABLENETWORKPROTOCOLS=1";
        private const string REMOVE_ARGUMENTS = "/qb REMOVE=ALL INSTANCENAME=SQLEXPRESS";

        public EmbeddedInstall()
        {
        }

        public bool IsExpressInstalled()
        {
            // A missing key or value, or a value that is not a string array, gives null and counts
            // as not installed.
            string[] instances = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances", null) as string[];
            return instances != null && Array.IndexOf(instances, INSTANCE_NAME) >= 0;
        }

        public int InstallExpress()
        {
            // The setup program is taken from the application directory, not from PATH.
            return Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETUP_PROGRAM), INSTALL_ARGUMENTS);
        }

        public void RemoveExpress()
        {
            // A failure here is only logged; the caller gets no result.
            int ret = Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETUP_PROGRAM), REMOVE_ARGUMENTS);
            if (ret != (int)InstallErrors.NoError)
            {
                Logger.append(string.Format("SQL Express removal failed {0}:{1}", ret, Enum.GetName(typeof(InstallErrors), ret)), Logger.ERROR);
            }
        }

        /// <summary>
        /// The credentials that can log in to the instance.
        /// </summary>
        public List<DBCredentials> FindCredentails()
        {
            List<DBCredentials> found = new List<DBCredentials>();
            // Only a Windows-login connection to master is tried, so at most one trusted
            // credential is returned.
            DBCredentials trusted = new DBCredentials("master", string.Empty, string.Empty, true);
            try
            {
                using (SqlConnection conn = new SqlConnection(MSSQLdbEnumerator.SqlServerConnectString(trusted, EventLog._defaultServer)))
                {
                    // Opening the connection is the whole test; any failure is logged and leaves
                    // the list empty.
                    conn.Open();
                    conn.Close();
                }
                // The returned credential names the System Architect database, not master.
                found.Add(new DBCredentials(MSSQLdbEnumerator.SYSTEM_ARCHITECT_DATABASE, string.Empty, string.Empty, true));
            }
            catch (Exception e)
            {
                Logger.append(RenriRa.dumpException(e), Logger.ERROR);
            }
            return found;
        }

        /// <summary>
        /// True when the database exists, and when checkTable also holds the event log table.
        /// </summary>
        public bool FindSystemArchitectDatabase(DBCredentials credentials, bool checkTable)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(MSSQLdbEnumerator.SqlServerConnectString(credentials, EventLog._defaultServer)))
                {
                    conn.Open();
                    if (checkTable)
                    {
                        // OBJECT_ID gives NULL, read as DBNull, when the table is not in the
                        // connected database.
                        SqlCommand comm = new SqlCommand(string.Format("SELECT OBJECT_ID('{0}')", EventLog.EVENT_TABLE_NAME), conn);
                        object id = comm.ExecuteScalar();
                        return id != null && !(id is DBNull);
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                // A false result covers both a missing database and a failed login.
                Logger.append(RenriRa.dumpException(e), Logger.ALL);
                return false;
            }
        }

        public int InstallDatabase(DBCredentials credentials)
        {
            // DatabasePath is used as a database name here, not as a file.
            return RunSqlCmd(credentials, string.Format("-Q \"CREATE DATABASE [{0}]\"", credentials.DatabasePath));
        }

        public int InstallTable(DBCredentials credentials, string sqlFile)
        {
            // A missing script returns before SQLCMD is looked up on PATH.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sqlFile);
            if (!File.Exists(file))
            {
                return (int)InstallErrors.ExeProcessFileNotFoundError;
            }
            return RunSqlCmd(credentials, string.Format("-d \"{0}\" -i \"{1}\"", credentials.DatabasePath, file));
        }

        private int RunSqlCmd(DBCredentials credentials, string arguments)
        {
            string sqlcmd = null;
            // The first PATH directory holding SQLCMD wins; empty entries are skipped, and an
            // unset PATH gives SqlServerNoSQLCmdError.
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, SQLCMD_PROGRAM)))
                {
                    sqlcmd = Path.Combine(dir, SQLCMD_PROGRAM);
                    break;
                }
            }
            if (sqlcmd == null)
            {
                return (int)InstallErrors.SqlServerNoSQLCmdError;
            }
            string login = credentials.Trusted ? "-E" : string.Format("-U \"{0}\" -P \"{1}\"", credentials.UserName, credentials.Password);
            // -b makes SQLCMD exit non-zero on an SQL error, so Run reports it as a failure.
            return Run(sqlcmd, string.Format("-S {0} {1} -b {2}", EventLog._defaultServer, login, arguments));
        }

        private int Run(string program, string arguments)
        {
            if (!File.Exists(program))
            {
                Logger.append(string.Format("{0} not found", program), Logger.ERROR);
                return (int)InstallErrors.ExeProcessFileNotFoundError;
            }
            try
            {
                // WaitForExit blocks the calling thread until setup or SQLCMD ends.
                using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    // Every non-zero exit code becomes SqlServerInstallError, and the actual code
                    // is not kept.
                    return process.ExitCode == 0 ? (int)InstallErrors.NoError : (int)InstallErrors.SqlServerInstallError;
                }
            }
            catch (Win32Exception e)
            {
                // Win32Exception here means the process could not be started.
                Logger.append(RenriRa.dumpException(e), Logger.ERROR);
                return (int)InstallErrors.ExeProcessLoadError;
            }
            catch (Exception e)
            {
                Logger.append(RenriRa.dumpException(e), Logger.ERROR);
                return (int)InstallErrors.GenericException;
            }
        }
    }
}
