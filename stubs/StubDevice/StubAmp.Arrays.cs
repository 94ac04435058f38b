// Stands in for a device product plug-in (continued): what the speaker arrays and ground stacks need of an amplifier,
// its output channel in the node manager's channel table (the rack circuit a device drives) and the EQ object of that
// channel, whose filters the SA database names (AmplifierSVTableBasic) and a line array's LAC EQ is written to.
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;

namespace Stub.Products
{
    public partial class StubAmp
    {
        public const ushort EQ_CLASS_ID = 0x5312;
        public const uint EQ_ADDRESS = 3;
        public const int EQ_FILTERS = 10;

        /// <summary>
        /// The output channel and its EQ object, on a new device and on one read from a file (the channel table is not saved).
        /// </summary>
        private void BuildArrays()
        {
            if (!NodeManager.ChannelTable.Contains(1, eChannelType.Output))
                NodeManager.ChannelTable.Add(new TELTANEX.VALRIBEX.Storage.Channel("Output 1", 1, eChannelType.Output));
            VirtualDevice vd = VirtualDevices[1];
            if (!vd.Objects.Contains(EQ_ADDRESS))
                vd.Objects.Add(ObjectFactory(EQ_CLASS_ID, EQ_ADDRESS, vd));
        }

        /// <summary>
        /// The output's EQ: for each filter f its enable, frequency (Hz), gain (dB) and Q at state variables 4f .. 4f+3.
        /// </summary>
        public class Eq : Object
        {
            public Eq(uint address, Object parent)
                : base(EQ_CLASS_ID, address, parent)
            {
                Name = "Output EQ";
                for (int f = 0; f < EQ_FILTERS; f++)
                {
                    ushort i = (ushort)(4 * f);
                    StateVariables.Add(new StateVariable(this, i, 0x0200, "Enable " + (f + 1), eSvValueTypes.UByte, (byte)0, (byte)0, (byte)1));
                    StateVariables.Add(new StateVariable(this, (ushort)(i + 1), 0x0201, "Frequency " + (f + 1), eSvValueTypes.Long, 1000, 20, 20000));
                    StateVariables.Add(new StateVariable(this, (ushort)(i + 2), 0x0202, "Gain " + (f + 1), eSvValueTypes.Float, 0f, -15f, 15f));
                    StateVariables.Add(new StateVariable(this, (ushort)(i + 3), 0x0203, "Q " + (f + 1), eSvValueTypes.Float, 1f, 0.1f, 20f));
                }
            }
        }
    }
}
