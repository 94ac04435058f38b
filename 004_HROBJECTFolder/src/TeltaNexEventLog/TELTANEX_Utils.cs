using System.Windows.Forms;

using System.Runtime.Remoting;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// None (0) is what an unset field of this type holds.
    /// </summary>
    public enum TeltaNexDbTypes : uint
    {
        None = 0,
        Access = 1,
        SqlCompact = 2,
        SqlExpress = 3,
        SqlServer = 4
    }

    /// <summary>
    /// NoError (0) and Success (1) are separate values, so a test against one does not catch the
    /// other.
    /// </summary>
    public enum RenriRaError : uint
    {
        NoError = 0,
        Success = 1,
        noDBAccess = 2,
        badDBConnection = 3,
        badOperation = 4,
        badOLEDb = 5,
        failure = 6
    }

    /// <summary>
    /// The database keeps the numbers. Changing a value here changes how the rows already stored
    /// read back.
    /// </summary>
    public enum logPriority
    {
        High = 0,
        Medium = 1,
        Low = 2,

        // The names other parts log with: each a value of its own, so a name reads back as the one logged.
        HIGH = 3, HighPriority, HighestPriority, IMMEDIATE, IMPORTANT, MAJOR, PRIORITY_HIGH, P_High, Significant,
        /// <summary>
        /// Values count up in listed order from HIGH = 3, so TELTANEX_LOGPRI_CRITICAL is 12.
        /// Inserting or moving a name shifts every later value. Names differing only in case, such
        /// as High and HIGH, are separate values, and Enum.Parse tells them apart.
        /// </summary>
        TELTANEX_LOGPRI_CRITICAL, eError, kHigh, logPriorityHigh, MEDIUM, MedPriority, Mid, NORMAL, Normal,
        Notification, WARNING, eWarning, kMedium, logPriorityMed, priMed, DEBUGING, LOW, low, Trivial
    }

    /// <summary>
    /// Numbered as stored, so the same rule applies as for logPriority: renumbering changes what
    /// stored rows read as.
    /// </summary>
    public enum logType
    {
        Error = 0,
        Warning = 1,
        Info = 2,

        // The names other parts log with: each a value of its own, so a name reads back as the one logged.
        ERROR = 3, ERROR_INTERNAL, LogError, LT_Critical, TELTANEX_LOGTYPE_ERROR, TYPE_GENERAL_ERROR, kErrorEvent, WARNING,
        /// <summary>
        /// Counting from ERROR = 3, Warn is 11 and TELTANEX_VIA_ETHERNET ends the run at 25. New
        /// names belong after that one so earlier values stay put.
        /// </summary>
        Warn, Audit, DEBUG, EVENT, FILE, INFORMATION, TELTANEXAppNotifications, TELTANEX_PROTOCOL, Transient, USB,
        VALRIBEX_ENGINEERING, eIncomingPacket, eOutgoingPacket, userAction, TELTANEX_VIA_ETHERNET,

        /// <summary>
        /// Pinned to 255, so it keeps its value while the counted run stays below it.
        /// </summary>
        ArchiveMaker = 255
    }

    public enum logCategory
    {
        Device = 0,
        Protocol = 1,
        Application = 2,

        // The names other parts log with: each a value of its own, so a name reads back as the one logged.
        TELTANEX_SYSTEM_ERROR = 3, All, CAT_FAILED_FUNCTION_CALL, CAT_GENERIC_COMMUNICATIONS, COMM, CONNECTIVITY,
        /// <summary>
        /// Counting from TELTANEX_SYSTEM_ERROR = 3, Configuration is 9. Warning here is a category,
        /// separate from logType.Warning.
        /// </summary>
        Configuration, Connect, DISCOVERY, Exception, GENERAL, MESSAGE_HANDLING, NETWORKING, NETWORK_EVENT, NONE,
        Networking, VM, Warning, eMessages, eResponses, kErrorReceived, logCatAll, logCatMed, APP, APPLICATION,
        AccessControl, C_Application, DEBUG, Debug, DebugUse, Default, Operation, SIMPLE, STORAGE_DIALOG, Storage,
        TELTANEX_NORMAL, Training, devDebug, warning
    }

    /// <summary>
    /// Diagnostics levels RenriRa.Trace is called with (1 is the most important, 10 the most detailed).
    /// </summary>
    public static class LogLevel
    {
        public const int INFO = 2;
        public const int L3 = 3;
    }



    /// <summary>
    /// The three delegates share one signature but are separate types, so a variable of one cannot
    /// be assigned to another.
    /// </summary>
    public delegate void HighPriorityDelegate(logPriority priority, logType type, logCategory category, ulong errID);
    public delegate void MediumPriorityDelegate(logPriority priority, logType type, logCategory category, ulong errID);
    public delegate void LowPriorityDelegate(logPriority priority, logType type, logCategory category, ulong errID);

    public delegate void NewLogEventDelegate(LogEntry le);
    public delegate void LogChangedDelegate();
    public delegate void ArchivedLogFile(bool rollover);

    public delegate void StartLogger();
    public delegate void StopLogger();

    public delegate void StartDBReaders();
    public delegate void StopDBReaders();
}
