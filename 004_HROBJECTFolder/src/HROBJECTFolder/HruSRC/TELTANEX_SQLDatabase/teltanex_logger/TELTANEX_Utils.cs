using System.Windows.Forms;

using System.Runtime.Remoting;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    public enum TeltaNexDbTypes : uint
    {
        None = 0,
        Access = 1,
        SqlCompact = 2,
        SqlExpress = 3,
        SqlServer = 4
    }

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

    public enum logPriority
    {
        High = 0,
        Medium = 1,
        Low = 2,

        // The names other parts log with, each at the priority it means.
        HIGH = High, HighPriority = High, HighestPriority = High, IMMEDIATE = High, IMPORTANT = High, MAJOR = High,
        PRIORITY_HIGH = High, P_High = High, Significant = High, TELTANEX_LOGPRI_CRITICAL = High, eError = High,
        kHigh = High, logPriorityHigh = High,
        MEDIUM = Medium, MedPriority = Medium, Mid = Medium, NORMAL = Medium, Normal = Medium, Notification = Medium,
        WARNING = Medium, eWarning = Medium, kMedium = Medium, logPriorityMed = Medium, priMed = Medium,
        DEBUGING = Low, LOW = Low, low = Low, Trivial = Low
    }

    public enum logType
    {
        Error = 0,
        Warning = 1,
        Info = 2,

        // The names other parts log with, each as the type it means.
        ERROR = Error, ERROR_INTERNAL = Error, LogError = Error, LT_Critical = Error, TELTANEX_LOGTYPE_ERROR = Error,
        TYPE_GENERAL_ERROR = Error, kErrorEvent = Error,
        WARNING = Warning, Warn = Warning,
        Audit = Info, DEBUG = Info, EVENT = Info, FILE = Info, INFORMATION = Info, TELTANEXAppNotifications = Info,
        TELTANEX_PROTOCOL = Info, Transient = Info, USB = Info, VALRIBEX_ENGINEERING = Info, eIncomingPacket = Info,
        eOutgoingPacket = Info, userAction = Info,

        ArchiveMaker = 255
    }

    public enum logCategory
    {
        Device = 0,
        Protocol = 1,
        Application = 2,

        // The names other parts log with, each in the category it means.
        TELTANEX_SYSTEM_ERROR = Device,
        All = Protocol, CAT_FAILED_FUNCTION_CALL = Protocol, CAT_GENERIC_COMMUNICATIONS = Protocol, COMM = Protocol,
        CONNECTIVITY = Protocol, Configuration = Protocol, Connect = Protocol, DISCOVERY = Protocol, Exception = Protocol,
        GENERAL = Protocol, MESSAGE_HANDLING = Protocol, NETWORKING = Protocol, NETWORK_EVENT = Protocol, NONE = Protocol,
        Networking = Protocol, VM = Protocol, Warning = Protocol, eMessages = Protocol, eResponses = Protocol,
        kErrorReceived = Protocol, logCatAll = Protocol, logCatMed = Protocol,
        APP = Application, APPLICATION = Application, AccessControl = Application, C_Application = Application,
        DEBUG = Application, Debug = Application, DebugUse = Application, Default = Application, Operation = Application,
        SIMPLE = Application, STORAGE_DIALOG = Application, Storage = Application, TELTANEX_NORMAL = Application,
        Training = Application, devDebug = Application, warning = Application
    }

    /// <summary>
    /// Diagnostics levels RenriRa.Trace is called with (1 is the most important, 10 the most detailed).
    /// </summary>
    public static class LogLevel
    {
        public const int INFO = 2;
        public const int L3 = 3;
    }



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
