// Stands in for the AVB (Ethernet audio) half of a device product plug-in: the product declares IEthernetAVB (so
// Node.EthernetAVB returns the node itself) and keeps, in the state variables of an "AVB" virtual device, its talker
// and listener streams (the bytes the stream factories read and write) with their states, the router that feeds its
// AVB inputs from pool slots, its media clock manager (class 239) and its PTP manager (class 234). The routing rules
// are the program's own: a view model derived from AvbDeviceViewModelBase over those state variables.
using System.Collections.Generic;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Storage.AVB;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace Stub.Products
{
    public partial class StubAmp : IEthernetAVB
    {
        public const byte AVB_VD_INDEX = 2;
        public const ushort AVB_VD_CLASS_ID = 0x5303;
        public const ushort TALKER_CLASS_ID = 0x5320;
        public const ushort LISTENER_CLASS_ID = 0x5321;
        public const ushort ROUTER_CLASS_ID = 0x5322;
        public const uint TALKER_ADDRESS = 0x100;
        public const uint LISTENER_ADDRESS = 0x200;
        public const uint ROUTER_ADDRESS = 0x300;
        public const uint MCM_ADDRESS = 0x400;
        public const uint PTP_ADDRESS = 0x401;
        public const ushort SV_STREAM = 0;
        public const ushort SV_STREAM_STATE = 1;
        public const ushort STREAM_VERSION = 0x0001;
        public const int STREAMS = 2;       // talker streams, and listener streams
        public const int AVB_INPUTS = 2;    // inputs fed from the network, and pool slots
        public const uint LINK_SPEED = 100000000;   // bits per second

        private AvbViewModel _avb;

        private void BuildAvb()
        {
            MakeAvb();
            // A device file read into the device makes its virtual devices anew: the AVB side is made again over them.
            NodeDeviceLoadedEvent += delegate { MakeAvb(); return true; };
        }

        /// <summary>
        /// Going online, the device's virtual devices are made anew as it lists them: the AVB side is made again over them.
        /// </summary>
        public override void ReceiveGetVdListInfo(string WorkgroupaPath, VD_DATA[] vds)
        {
            base.ReceiveGetVdListInfo(WorkgroupaPath, vds);
            MakeAvb();
        }

        private void MakeAvb()
        {
            if (!VirtualDevices.Contains(AVB_VD_INDEX))
                VirtualDevices.Add(VirtualDeviceFactory(AVB_VD_CLASS_ID, AVB_VD_INDEX));
            if (_avb != null)
                _avb.Dispose();
            _avb = new AvbViewModel(this);
        }

        private VirtualDevice AvbVirtualDeviceFactory()
        {
            VirtualDevice vd = new VirtualDevice(AVB_VD_CLASS_ID, AVB_VD_INDEX, this);
            vd.Name = "AVB";
            for (uint i = 1; i <= STREAMS; i++)
            {
                vd.Objects.Add(new AvbObject(TALKER_CLASS_ID, TALKER_ADDRESS + i, vd));
                vd.Objects.Add(new AvbObject(LISTENER_CLASS_ID, LISTENER_ADDRESS + i, vd));
            }
            vd.Objects.Add(new AvbObject(ROUTER_CLASS_ID, ROUTER_ADDRESS, vd));
            vd.Objects.Add(new AvbObject(AvbConstants.OBJECT_CLASS_ID.MCM, MCM_ADDRESS, vd));
            vd.Objects.Add(new AvbObject(AvbConstants.OBJECT_CLASS_ID.PTP_MANAGER, PTP_ADDRESS, vd));
            return vd;
        }

        /// <summary>
        /// An object of the AVB virtual device with its state variables: a stream (its bytes and its state), the router
        /// (the pool slot feeding each AVB input, 0xFFFF: none), the media clock manager, the PTP manager.
        /// </summary>
        public class AvbObject : Object
        {
            public AvbObject(ushort classID, uint address, Object parent)
                : base(classID, address, parent)
            {
                switch (classID)
                {
                    case TALKER_CLASS_ID:
                    case LISTENER_CLASS_ID:
                        Name = (classID == TALKER_CLASS_ID ? "Talker Stream " : "Listener Stream ") + (address & 0xFF);
                        StateVariables.Add(new StateVariable(this, SV_STREAM, 0x0200, "Stream", eSvValueTypes.Block, new byte[0], null, null));
                        StateVariables.Add(new StateVariable(this, SV_STREAM_STATE, 0x0201, "Stream State", eSvValueTypes.UByte, (byte)0, (byte)0, (byte)4));
                        break;
                    case ROUTER_CLASS_ID:
                        Name = "AVB Router";
                        for (ushort i = 0; i < AVB_INPUTS; i++)
                            StateVariables.Add(new StateVariable(this, i, 0x0202, "AVB Input " + (i + 1) + " Source", eSvValueTypes.UWord,
                                AvbDeviceViewModelBase.LISTENER_SLOT_IGNORED, (ushort)0, AvbDeviceViewModelBase.LISTENER_SLOT_IGNORED));
                        break;
                    case AvbConstants.OBJECT_CLASS_ID.MCM:
                        Name = "Media Clock Manager";
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.GLOBAL_MEDIA_CLOCK_ID, AvbConstants.SV_CLASS_ID.MCM_GLOBAL_MEDIA_CLOCK, "Global Media Clock ID", eSvValueTypes.UByte, (byte)0, (byte)0, (byte)255));
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.CLOCK_RATE, AvbConstants.SV_CLASS_ID.MEDIA_CLOCK_RATE, "Clock Rate", eSvValueTypes.Float, 48000f, 44100f, 192000f));
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.PRIORITY, AvbConstants.SV_CLASS_ID.MEDIA_CLOCK_PRIORITY, "Priority", eSvValueTypes.UByte, (byte)128, (byte)0, (byte)255));
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.MASTER_ADDRESS, AvbConstants.SV_CLASS_ID.MEDIA_CLOCK_MASTER_ADDRESS, "Master Address", eSvValueTypes.UWord, (ushort)0, (ushort)0, ushort.MaxValue));
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.HOUSE_CLOCK_STREAM_ID, 0x0203, "House Clock Stream ID", eSvValueTypes.ULong64, (ulong)0, null, null));
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.MEDIA_CLOCK_LOCKED, AvbConstants.SV_CLASS_ID.IS_MEDIACLOCKLOCKED, "Media Clock Locked", eSvValueTypes.UByte, (byte)0, (byte)0, (byte)1));
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.MEDIA_RESET, 0x0204, "Media Reset", eSvValueTypes.UByte, (byte)0, (byte)0, (byte)1));
                        StateVariables.Add(new StateVariable(this, AvbConstants.MCM_SV_ID.MEDIA_CLOCK_MASTER, AvbConstants.SV_CLASS_ID.IS_MEDIACLOCKMASTER, "Media Clock Master", eSvValueTypes.UByte,
                            (byte)AvbConstants.MediaClockMasterState.NOT_CONFIGURED, (byte)0, (byte)AvbConstants.MediaClockMasterState.SECONDARY_MASTER));
                        break;
                    case AvbConstants.OBJECT_CLASS_ID.PTP_MANAGER:
                        Name = "PTP Manager";
                        break;
                }
            }
        }

        #region IEthernetAVB, by the view model

        ushort IEthernetAVB.NodeId { get { return _avb.NodeId; } }
        AvbSignalList IEthernetAVB.Signals { get { return _avb.Signals; } }
        IEnumerable<IEthernetAVBChannel> IEthernetAVB.Channels { get { return _avb.Channels; } }
        IEnumerable<AvbChannelGroup> IEthernetAVB.HierarchicalChannelGroups { get { return _avb.HierarchicalChannelGroups; } }
        IEnumerable<IEthernetAVBPoolChannel> IEthernetAVB.PoolChannels { get { return _avb.PoolChannels; } }
        AvbMediaClockManagerViewModel IEthernetAVB.MediaClockManager { get { return _avb.MediaClockManager; } }
        IEnumerable<IAvbTalkerStream> IEthernetAVB.TalkerStreams { get { return _avb.TalkerStreams; } }
        IEnumerable<IAvbTalkerStream> IEthernetAVB.ConfiguredTalkerStreams { get { return _avb.ConfiguredTalkerStreams; } }
        IEnumerable<IAvbListenerStream> IEthernetAVB.ListenerStreams { get { return _avb.ListenerStreams; } }
        IEnumerable<IAvbListenerStream> IEthernetAVB.ConfiguredListenerStreams { get { return _avb.ConfiguredListenerStreams; } }
        byte IEthernetAVB.UpLinkNetworkBandwidthUsed { get { return _avb.UpLinkNetworkBandwidthUsed; } }
        byte IEthernetAVB.DownLinkNetworkBandwidthUsed { get { return _avb.DownLinkNetworkBandwidthUsed; } }

        void IEthernetAVB.MakeRoute(IEthernetAVBChannel channel, uint slotId) { _avb.MakeRoute(channel, slotId); }
        void IEthernetAVB.ClearStreamAndDependentChannels(IAvbListenerStream stream) { _avb.ClearStreamAndDependentChannels(stream); }
        bool IEthernetAVB.TryProduceAudio(IEthernetAVBSignal signal, out IAvbTalkerStream talkerStream, out ushort slotPosition) { return _avb.TryProduceAudio(signal, out talkerStream, out slotPosition); }
        bool IEthernetAVB.TryConsumeAudio(IAvbTalkerStream talkerStream, ushort slotIndex, ushort talkerNodeId, IEthernetAVBChannel channel) { return _avb.TryConsumeAudio(talkerStream, slotIndex, talkerNodeId, channel); }
        void IEthernetAVB.UpdateStreamSuspendListeningToPoolChannel(IEthernetAVBPoolChannel poolChannel) { _avb.UpdateStreamSuspendListeningToPoolChannel(poolChannel); }
        Dictionary<ulong, ushort> IEthernetAVB.GetRoutedSignalIndex(ushort slotValue) { return _avb.GetRoutedSignalIndex(slotValue); }
        int IEthernetAVB.GetRoutedSignalSlot(Dictionary<ulong, ushort> streamIdSlotIndexInfo) { return _avb.GetRoutedSignalSlot(streamIdSlotIndexInfo); }
        bool IEthernetAVB.EnoughSlots(List<Dictionary<ulong, ushort>> signals) { return _avb.EnoughSlots(signals); }

        event InputRoutingStateChanged IEthernetAVB.InputRoutingChanged { add { _avb.InputRoutingChanged += value; } remove { _avb.InputRoutingChanged -= value; } }
        event NameChanged IEthernetAVB.SignalNameChanged { add { _avb.SignalNameChanged += value; } remove { _avb.SignalNameChanged -= value; } }
        event NameChanged IEthernetAVB.ChannelNameChanged { add { _avb.ChannelNameChanged += value; } remove { _avb.ChannelNameChanged -= value; } }
        event NameChanged IEthernetAVB.PoolChanged { add { _avb.PoolChanged += value; } remove { _avb.PoolChanged -= value; } }

        #endregion

        /// <summary>
        /// The device's AVB side over its state variables: two signals it can send (its input and output channels,
        /// named by their labels, slots 0 and 1), its streams, its AVB inputs and their pool slots, its media clock.
        /// </summary>
        private class AvbViewModel : AvbDeviceViewModelBase
        {
            private readonly StubAmp _amp;
            private readonly List<IAvbTalkerStream> _talkers = new List<IAvbTalkerStream>();
            private readonly List<IAvbListenerStream> _listeners = new List<IAvbListenerStream>();
            private readonly List<IEthernetAVBChannel> _channels = new List<IEthernetAVBChannel>();
            private readonly List<IEthernetAVBPoolChannel> _pool = new List<IEthernetAVBPoolChannel>();
            private readonly AvbSignalList _signals;
            private readonly AvbMediaClockManagerViewModel _mediaClock;

            public AvbViewModel(StubAmp amp)
            {
                _amp = amp;
                _linkType = LINK_SPEED;
                VirtualDevice vd = amp.VirtualDevices[AVB_VD_INDEX];
                for (uint i = 1; i <= STREAMS; i++)
                {
                    Object t = vd.Objects[TALKER_ADDRESS + i];
                    _talkers.Add(AvbTalkerStreamFactory.Create(STREAM_VERSION, t.StateVariables[SV_STREAM], t.StateVariables[SV_STREAM_STATE]));
                    Object l = vd.Objects[LISTENER_ADDRESS + i];
                    _listeners.Add(AvbListenerStreamFactory.Create(STREAM_VERSION, l.StateVariables[SV_STREAM], l.StateVariables[SV_STREAM_STATE]));
                    _listeners[_listeners.Count - 1].PropertyChanged += delegate { if (PoolChanged != null) PoolChanged(this); };
                }
                Object router = vd.Objects[ROUTER_ADDRESS];
                for (ushort i = 0; i < AVB_INPUTS; i++)
                {
                    _channels.Add(new AvbInput(this, router.StateVariables[i], i));
                    _pool.Add(new PoolSlot(this, i));
                }
                List<IEthernetAVBSignal> signals = new List<IEthernetAVBSignal>();
                foreach (Object o in amp.VirtualDevices[1].Objects.AddressOrderedCollection)
                {
                    signals.Add(new Signal(amp, o, (ushort)signals.Count));
                    o.StateVariables[SV_LABEL].SvChanged += delegate { if (SignalNameChanged != null) SignalNameChanged(this); };
                }
                _signals = new AvbSignalList(signals);
                Object mcm = vd.Objects[MCM_ADDRESS];
                _mediaClock = new AvbMediaClockManagerViewModel(mcm.StateVariables[AvbConstants.MCM_SV_ID.GLOBAL_MEDIA_CLOCK_ID],
                    mcm.StateVariables[AvbConstants.MCM_SV_ID.CLOCK_RATE], mcm.StateVariables[AvbConstants.MCM_SV_ID.PRIORITY],
                    mcm.StateVariables[AvbConstants.MCM_SV_ID.MEDIA_CLOCK_MASTER], mcm.StateVariables[AvbConstants.MCM_SV_ID.MEDIA_CLOCK_LOCKED],
                    mcm.StateVariables[AvbConstants.MCM_SV_ID.MASTER_ADDRESS]);
                SetupStreamDelegates(true);
            }

            public override AvbSignalList Signals { get { return _signals; } }
            public override IEnumerable<IEthernetAVBChannel> Channels { get { return _channels; } }
            public override IEnumerable<AvbChannelGroup> HierarchicalChannelGroups { get { return new[] { new AvbChannelGroup(_amp.Name, _channels) }; } }
            public override IEnumerable<IEthernetAVBPoolChannel> PoolChannels { get { return _pool; } }
            public override AvbMediaClockManagerViewModel MediaClockManager { get { return _mediaClock; } }
            public override IEnumerable<IAvbTalkerStream> TalkerStreams { get { return _talkers; } }
            public override IEnumerable<IAvbListenerStream> ListenerStreams { get { return _listeners; } }
            protected override Node Device { get { return _amp; } }

            public override event InputRoutingStateChanged InputRoutingChanged;
            public override event NameChanged SignalNameChanged;
            public override event NameChanged ChannelNameChanged;
            public override event NameChanged PoolChanged;

            /// <summary>
            /// Feeds an AVB input from a pool slot: the router's state variable for it.
            /// </summary>
            public override void MakeRoute(IEthernetAVBChannel channel, uint slotId)
            {
                ((AvbInput)channel).Source.SetValue(this, (ushort)slotId);
                RoutingChanged();
            }

            public void RoutingChanged()
            {
                if (InputRoutingChanged != null)
                    InputRoutingChanged(this);
            }

            protected override ushort CreateUniqueIdForStreamId(IAvbTalkerStream stream)
            {
                return (ushort)(_talkers.IndexOf(stream) + 1);
            }

            public override void Dispose()
            {
                base.Dispose();
                _talkers.ForEach(s => s.Dispose());
                _listeners.ForEach(s => s.Dispose());
                _mediaClock.Dispose();
            }
        }

        /// <summary>
        /// An input of the device fed from the network: the pool slot the router feeds it from.
        /// </summary>
        private class AvbInput : IEthernetAVBChannel
        {
            private readonly AvbViewModel _avb;
            private readonly ushort _index;

            public AvbInput(AvbViewModel avb, StateVariable source, ushort index)
            {
                _avb = avb;
                Source = source;
                _index = index;
            }

            public StateVariable Source { get; private set; }

            public string RoutingState
            {
                get { return IsRoutedToAvb ? _avb.GetTalkerSignalName((ushort)RoutedSlotValue) : AvbConstants.TALKER_SIGNAL_NAME_EMPTY; }
            }

            // The product has no router panel of its own.
            public bool DisplayRouterPanel() { return false; }

            public bool IsRoutedToAvb { get { return RoutedSlotValue != -1; } }

            public bool IsRoutedToPoolChannel(IEthernetAVBPoolChannel poolChannel)
            {
                return poolChannel != null && RoutedSlotValue == poolChannel.Slot;
            }

            public int RoutedSlotValue
            {
                get
                {
                    ushort slot = (ushort)Source.Value;
                    return slot == AvbDeviceViewModelBase.LISTENER_SLOT_IGNORED ? -1 : slot;
                }
            }

            public void ClearRoute()
            {
                Source.SetValue(this, AvbDeviceViewModelBase.LISTENER_SLOT_IGNORED);
                _avb.RoutingChanged();
            }

            // The product meters no AVB input.
            public StateVariable PostRouterMeterSv { get { return null; } }
            public SensorViewModelBase<float> PostRouterMeterViewModel { get { return null; } }

            public string Name { get { return "AVB Input " + (_index + 1); } }
            public string FullName { get { return _avb.NodeId + " : " + Name; } }
            public ushort UniqueId { get { return _index; } }

            public void Dispose() { }
        }

        /// <summary>
        /// A slot of the device's listener pool: assigned while a listener stream's slot map holds it.
        /// </summary>
        private class PoolSlot : IEthernetAVBPoolChannel
        {
            private readonly AvbViewModel _avb;

            public PoolSlot(AvbViewModel avb, ushort slot)
            {
                _avb = avb;
                Slot = slot;
            }

            public bool IsAssigned { get { return _avb.IsPoolChannelAssigned(this); } }
            public string Name { get { return "AVB In " + (Slot + 1); } }
            public ushort Slot { get; private set; }
        }

        /// <summary>
        /// A signal the device can send: one of its channels, named by the channel's label (or the channel's name).
        /// </summary>
        private class Signal : IEthernetAVBSignal
        {
            private readonly StubAmp _amp;
            private readonly Object _channel;

            public Signal(StubAmp amp, Object channel, ushort slot)
            {
                _amp = amp;
                _channel = channel;
                Slot = slot;
            }

            public IQNetAddress NodeAddress { get { return _amp.IQAddress; } }
            public string NamePrefix { get { return _channel.Name; } }

            public string Name
            {
                get
                {
                    string label = (string)_channel.StateVariables[SV_LABEL].Value;
                    return string.IsNullOrEmpty(label) ? _channel.Name : label;
                }
                set { _channel.StateVariables[SV_LABEL].SetValue(this, value); }
            }

            public ushort Slot { get; private set; }

            public string FullName
            {
                get { return Name == NamePrefix ? Name : NamePrefix + " " + Name; }
                set { Name = value; }
            }
        }
    }
}
