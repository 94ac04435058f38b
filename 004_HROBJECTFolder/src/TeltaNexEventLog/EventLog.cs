using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.SQLSrvrInstall;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Base of the event log's reader and writer: which database the log is kept in and where, its tables,
    /// the logins, the program's own address, and the SQL Server Compact file's creation and rollover.
    /// </summary>
    public class EventLog
    {
        public const string EVENT_TABLE_NAME = "EventLog";
        public const string ARCHIVE_TABLE_NAME = "ArchiveMarker";
        public const string FILEDB_EVENT_TABLENAME = "EventLog";
        public const string ACCESSDB_CONNECT_STRING = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};";
        public const string EVENTLOG_TABLE_MISSING = "The event log database has no event log table.";

        /// <summary>
        /// The event and archive tables, made when the log's database file is new.
        /// </summary>
        public const string SCHEMA_FILE = "CreateEventLogTable.sql";

        public static TeltaNexDbTypes _usingDBType = TeltaNexDbTypes.SqlCompact;
        public static string _defaultServer = @".\SQLEXPRESS";
        public static long _systemArchAddress = 0;

        // the SQL Server logins; their passwords are the log's preferences (DatabaseReaderPassword, DatabaseWriterPassword)
        protected static string _dbReaderName = "RenriRaReader";
        protected static string _dbReaderPwd { get { return RenriRa.Preferences.DatabaseReaderPassword; } }
        protected static string _dbWriterName = "RenriRaWriter";
        protected static string _dbWriterPwd { get { return RenriRa.Preferences.DatabaseWriterPassword; } }

        private static readonly object _pathLock = new object();
        private static string _fileBaseDBPath = null;

        protected bool _instanceSet = false;
        protected bool _addressSet = false;
        protected bool _disabled = false;
        protected string _causeOfDisable = string.Empty;
        private ILogPrefs _preferences = new LogPrefs();

        public EventLog()
        {
            SetDBInstance(false);
        }

        /// <summary>
        /// The log's database: a file (SQL Server Compact, Access) or a database name (SQL Server);
        /// by default EventLogModel.sdf in the application's common data folder.
        /// </summary>
        public static string FileBaseDBPath
        {
            get
            {
                lock (_pathLock)
                {
                    if (_fileBaseDBPath == null)
                    {
                        _fileBaseDBPath = Path.Combine(Application.CommonAppDataPath, "EventLogModel.sdf");
                    }
                    return _fileBaseDBPath;
                }
            }
            set { lock (_pathLock) _fileBaseDBPath = value; }
        }

        public ILogPrefs Preferences
        {
            get { return _preferences; }
            set { _preferences = value; }
        }

        /// <summary>
        /// The program's own network address, stored with events of node 0; nothing is written until it is set.
        /// </summary>
        public long SystemArchAddress
        {
            get { return Interlocked.Read(ref _systemArchAddress); }
            set
            {
                Interlocked.Exchange(ref _systemArchAddress, value);
                _addressSet = true;
            }
        }

        /// <summary>
        /// Makes the SQL Server Compact file with its tables when it is new. With rollover, and a cycled log,
        /// first moves the full file aside as an archive (name_yyyyMMddHHmmssfff.sdf). False when no file is ready.
        /// </summary>
        public bool SetDBInstance(bool rollover)
        {
            if (_usingDBType != TeltaNexDbTypes.SqlCompact)
            {
                _instanceSet = true;
                return true;
            }
            if (rollover && _preferences.GrowthType != eLogGrowthType.Cycled)
            {
                return false;
            }
            lock (_pathLock)
            {
                string file = FileBaseDBPath;
                try
                {
                    if (rollover && File.Exists(file))
                    {
                        File.Move(file, Path.Combine(Path.GetDirectoryName(file),
                            string.Format("{0}_{1:yyyyMMddHHmmssfff}{2}", Path.GetFileNameWithoutExtension(file), DateTime.Now, Path.GetExtension(file))));
                    }
                    if (!File.Exists(file))
                    {
                        CreateCompactDatabase(file);
                    }
                    _instanceSet = true;
                    return true;
                }
                catch (Exception e)
                {
                    _causeOfDisable = RenriRa.dumpException(e);
                    Logger.append(_causeOfDisable, Logger.ERROR);
                    return false;
                }
            }
        }

        /// <summary>
        /// The archived SQL Server Compact files of the log in dir, oldest first.
        /// </summary>
        public static List<string> GetArchiveFiles(string dir)
        {
            string file = FileBaseDBPath;
            List<string> files = new List<string>();
            if (Directory.Exists(dir))
            {
                files.AddRange(Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(file) + "_*" + Path.GetExtension(file)));
            }
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        /// <summary>
        /// Deletes the oldest archived files in dir so that at most count stay.
        /// </summary>
        public void PurgeCompactDatabase(int count, string dir)
        {
            List<string> files = GetArchiveFiles(dir);
            for (int i = 0; i < files.Count - count; i++)
            {
                try
                {
                    File.Delete(files[i]);
                }
                catch (IOException e)
                {
                    Logger.append(RenriRa.dumpException(e), Logger.ERROR);
                }
            }
        }

        /// <summary>
        /// Keeps text fit for a mail header: control characters become spaces, ends are trimmed.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            return sb.ToString().Trim();
        }

        private static void CreateCompactDatabase(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            string connectString = MSSQLdbEnumerator.ConnectStringFromCredentials(new DBCredentials(string.Empty, string.Empty, false, file), _defaultServer);
            using (SqlCeEngine engine = new SqlCeEngine(connectString))
            {
                engine.CreateDatabase();
            }
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SCHEMA_FILE));
            using (SqlCeConnection conn = new SqlCeConnection(connectString))
            {
                conn.Open();
                SqlCeCommand comm = new SqlCeCommand();
                comm.Connection = conn;
                // SQL Server Compact runs one statement per command: the file separates them with GO lines
                foreach (string statement in System.Text.RegularExpressions.Regex.Split(schema, @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    if (statement.Trim().Length > 0)
                    {
                        comm.CommandText = statement;
                        comm.ExecuteNonQuery();
                    }
                }
                conn.Close();
            }
        }
    }
}
