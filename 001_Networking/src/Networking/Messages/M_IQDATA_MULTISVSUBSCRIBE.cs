using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable subscribe payload (also by percentage): count (2), then per subscription the subscriber address (6), subscriber id (2), subscribed id (2) and rate (2).
    /// </summary>
    public class M_IQDATA_MULTISVSUBSCRIBE : M_IQPAYLOAD
    {
        public SUBSCRIBE_DATA[] List = new SUBSCRIBE_DATA[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (ushort)List.Length, ref c, twiddle);
            foreach (SUBSCRIBE_DATA s in List)
            {
                WriteAddress(array, s.SubscriberAddr, ref c);
                ToByteArray(array, s.SubscriberID, ref c, twiddle);
                ToByteArray(array, s.SubscribeeID, ref c, twiddle);
                ToByteArray(array, s.Rate, ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            List = new SUBSCRIBE_DATA[ReadWord(array, ref c)];
            for (int i = 0; i < List.Length; i++)
            {
                List[i].SubscriberAddr = ReadAddress(array, ref c);
                List[i].SubscriberID = ReadWord(array, ref c);
                List[i].SubscribeeID = ReadWord(array, ref c);
                List[i].Rate = ReadWord(array, ref c);
            }
        }
    }
}
