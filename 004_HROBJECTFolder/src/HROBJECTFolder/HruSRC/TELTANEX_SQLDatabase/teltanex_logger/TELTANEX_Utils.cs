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
        Low = 2
    }

    public enum logType
    {
        Error = 0,
        Warning = 1,
        Info = 2,

        ArchiveMaker = 255
    }

    public enum logCategory
    {
        Device = 0,
        Protocol = 1,
        Application = 2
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
