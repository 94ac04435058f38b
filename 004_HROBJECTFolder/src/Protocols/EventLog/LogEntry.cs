using System;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// One event of the log: the node it is about, its type, category and priority, when it happened, its name and details.
    /// </summary>
    public class LogEntry
    {
        public LogEntry()
        {
        }

        public LogEntry(ushort node, logType type, logCategory category, logPriority priority, DateTime dateTime, string eventName, string eventDetail)
        {
            Node = node;
            Type = type;
            Category = category;
            Priority = priority;
            DateTime = dateTime;
            EventName = eventName;
            EventDetail = eventDetail;
        }

        public ushort Node { get; set; }

        public logType Type { get; set; }

        public logCategory Category { get; set; }

        public logPriority Priority { get; set; }

        public DateTime DateTime { get; set; }

        public string EventName { get; set; }

        public string EventDetail { get; set; }
    }
}
