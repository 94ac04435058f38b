using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Venue table (set, and get reply): local recalls as text (1), count (2), then per venue recall its number (2), action count (2) and per action the local recall (string or 2), virtual device (1) and action (1).
    /// </summary>
    public class M_IQDATA_SETVENUETABLE : M_IQPAYLOAD
    {
        public bool AsString;
        public VenueMapping[] Mappings = new VenueMapping[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, (byte)(AsString ? 1 : 0), ref c);
            ToByteArray(array, (ushort)Mappings.Length, ref c, twiddle);
            foreach (VenueMapping m in Mappings)
            {
                VenueAction[] actions = m._actions ?? new VenueAction[0];
                ToByteArray(array, m._venueRecall, ref c, twiddle);
                ToByteArray(array, (ushort)actions.Length, ref c, twiddle);
                foreach (VenueAction a in actions)
                {
                    if (AsString)
                        ToByteArray(array, a._localRecallString, ref c);
                    else
                        ToByteArray(array, a._localRecallUWord, ref c, twiddle);
                    ToByteArray(array, a._vdIndex, ref c);
                    ToByteArray(array, a._action, ref c);
                }
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            AsString = ReadByte(array, ref c) != 0;
            Mappings = new VenueMapping[ReadWord(array, ref c)];
            for (int n = 0; n < Mappings.Length; n++)
            {
                ushort venueRecall = ReadWord(array, ref c);
                VenueAction[] actions = new VenueAction[ReadWord(array, ref c)];
                for (int i = 0; i < actions.Length; i++)
                {
                    if (AsString)
                    {
                        string recall = ReadString(array, ref c);
                        actions[i] = new VenueAction(recall, ReadByte(array, ref c), ReadByte(array, ref c));
                    }
                    else
                    {
                        ushort recall = ReadWord(array, ref c);
                        actions[i] = new VenueAction(recall, ReadByte(array, ref c), ReadByte(array, ref c));
                    }
                }
                Mappings[n] = new VenueMapping(venueRecall, actions, AsString);
            }
        }
    }
}
