// Stands in for a device product plug-in: a plain HiQnet device product, made the way BasicNodeFactory creates it
// (the constructors (address, online, messaging [, reader])), with its node manager at virtual device 0 and one
// virtual device holding an input and an output object and their state variables.
using System.Xml;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;

namespace Stub.Products
{
    [ProductDefinitionNode(StubAmp.CLASS_ID, StubAmp.CLASS_NAME, StubAmp.GROUP, StubAmp.PRODUCT, "", "", "", "")]
    public partial class StubAmp : Node
    {
        public const ushort CLASS_ID = 0x5301;
        public const string CLASS_NAME = "StubAmp";
        public const string GROUP = "Stub";
        public const string PRODUCT = "StubAmp";

        public const ushort VD_CLASS_ID = 0x5302;
        public const ushort INPUT_CLASS_ID = 0x5310;
        public const ushort OUTPUT_CLASS_ID = 0x5311;
        public const ushort SV_GAIN = 0;
        public const ushort SV_MUTE = 1;
        public const ushort SV_LABEL = 2;

        public StubAmp(ushort address, bool online, IQMessaging msg)
            : base(address, online, msg)
        {
            Build();
        }

        public StubAmp(ushort address, bool online, IQMessaging msg, XmlTextReader r)
            : base(address, online, msg, r)
        {
            Build();
        }

        /// <summary>
        /// The virtual devices a new device has; those read from a file are already there.
        /// </summary>
        private void Build()
        {
            if (!VirtualDevices.Contains(0))
                VirtualDevices.Add(VirtualDeviceFactory(CLASS_ID, 0));
            if (!VirtualDevices.Contains(1))
                VirtualDevices.Add(VirtualDeviceFactory(VD_CLASS_ID, 1));
            BuildArrays();
        }

        public override VirtualDevice VirtualDeviceFactory(ushort classID, byte vdIndex)
        {
            if (vdIndex == 0)
                return new NodeManager(CLASS_ID, this);
            VirtualDevice vd = new VirtualDevice(VD_CLASS_ID, vdIndex, this);
            vd.Name = "Amplifier";
            vd.Objects.Add(ObjectFactory(INPUT_CLASS_ID, 1, vd));
            vd.Objects.Add(ObjectFactory(OUTPUT_CLASS_ID, 2, vd));
            return vd;
        }

        public override Object ObjectFactory(ushort classID, uint address, Object parent)
        {
            if (classID == EQ_CLASS_ID)
                return new Eq(address, parent);
            return new Channel(classID, address, parent);
        }

        public override StateVariable StateVariableFactory(ushort classID, ushort index, Object o)
        {
            return Channel.MakeStateVariable(o, index);
        }

        /// <summary>
        /// An input or output channel: gain (dB x 10), mute and label.
        /// </summary>
        public class Channel : Object
        {
            public Channel(ushort classID, uint address, Object parent)
                : base(classID, address, parent)
            {
                Name = classID == INPUT_CLASS_ID ? "Input" : "Output";
                StateVariables.Add(MakeStateVariable(this, SV_GAIN));
                StateVariables.Add(MakeStateVariable(this, SV_MUTE));
                StateVariables.Add(MakeStateVariable(this, SV_LABEL));
            }

            public static StateVariable MakeStateVariable(Object o, ushort index)
            {
                switch (index)
                {
                    case SV_GAIN:
                        return new StateVariable(o, SV_GAIN, 0x0100, "Gain", eSvValueTypes.Word, (short)0, (short)-800, (short)100);
                    case SV_MUTE:
                        return new StateVariable(o, SV_MUTE, 0x0101, "Mute", eSvValueTypes.UByte, (byte)0, (byte)0, (byte)1);
                    case SV_LABEL:
                        return new StateVariable(o, SV_LABEL, 0x0102, "Label", eSvValueTypes.String, "", null, null);
                }
                return null;
            }
        }
    }
}
