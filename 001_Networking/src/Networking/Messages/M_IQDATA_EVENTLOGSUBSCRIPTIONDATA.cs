using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Event log entries (subscription data and event log reply): count (2), then per entry its category (2), event id (2), priority (1), sequence number (4), time, date and info (strings) and data (block).
    /// </summary>
    public class M_IQDATA_EVENTLOGSUBSCRIPTIONDATA : M_IQPAYLOAD
    {
        public EventLogData[] Events = new EventLogData[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)Events.Length, ref c, twiddle);
            foreach (EventLogData e in Events)
            {
                ToByteArray(array, e.Category, ref c, twiddle);
                ToByteArray(array, e.EventID, ref c, twiddle);
                ToByteArray(array, e.Priority, ref c);
                ToByteArray(array, e.SequenceNum, ref c, twiddle);
                ToByteArray(array, e.Time, ref c);
                ToByteArray(array, e.Date, ref c);
                ToByteArray(array, e.Info, ref c);
                ToByteArray(array, e.EventData, ref c);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            Events = new EventLogData[ReadWord(array, ref c)];
            for (int i = 0; i < Events.Length; i++)
            {
                EventLogData e = new EventLogData();
                e.Category = ReadWord(array, ref c);
                e.EventID = ReadWord(array, ref c);
                e.Priority = ReadByte(array, ref c);
                e.SequenceNum = ReadLong(array, ref c);
                e.Time = ReadString(array, ref c);
                e.Date = ReadString(array, ref c);
                e.Info = ReadString(array, ref c);
                e.EventData = ReadBlock(array, ref c);
                Events[i] = e;
            }
        }
    }
}
