using System;
using System.Text;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// One entry of a device's event log.
    /// </summary>
    public class EventLogData
    {
        public ushort Category;
        public ushort EventID;
        public byte Priority;
        public uint SequenceNum;
        public string Time = string.Empty;
        public string Date = string.Empty;
        public string Info = string.Empty;
        public byte[] EventData = new byte[0];

        /// <summary>
        /// The entry's date and time as the device wrote them; the time of reading when they don't parse.
        /// </summary>
        public DateTime DateTime
        {
            get
            {
                DateTime when;
                if (System.DateTime.TryParse(Date + " " + Time, out when))
                    return when;
                return System.DateTime.Now;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Category: {0}, Event: {1}, Priority: {2}, Sequence: {3}, {4} {5}: {6}", Category, EventID, Priority, SequenceNum, Date, Time, Info);
            if (EventData != null && EventData.Length > 0)
                sb.Append(", Data: " + BitConverter.ToString(EventData));
            return sb.ToString();
        }
    }
}
