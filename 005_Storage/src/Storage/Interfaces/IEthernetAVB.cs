/*
 * Defines the AVB routing contract of a device: its signals, channels, pool channels, and talker
 * and listener streams. It also declares the calls that route a channel to a slot, place a signal
 * into a talker stream, and feed a talker stream slot into a channel. Routed positions are
 * dictionaries keyed by ulong, the type of StreamId on the stream interfaces, with ushort slot
 * indexes as values. GetRoutedSignalIndex builds such a dictionary from a slot value,
 * GetRoutedSignalSlot turns one back into a slot, and EnoughSlots checks a list of them. Channels
 * and signals expose names, routing state and a per-device unique id.
 */
using TELTANEX.VALRIBEX.TeltaNexApp;
using System;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage.AVB;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Both event delegates carry only the sender, so handlers must read the new state from it.
    /// </summary>
    public delegate void InputRoutingStateChanged(object sender);

    public delegate void NameChanged(object sender);

    public interface IEthernetAVB
    {
        ushort NodeId { get; }
        AvbSignalList Signals { get; }
        IEnumerable<IEthernetAVBChannel> Channels { get; }
        IEnumerable<AvbChannelGroup> HierarchicalChannelGroups { get; }
        IEnumerable<IEthernetAVBPoolChannel> PoolChannels { get; }
        AvbMediaClockManagerViewModel MediaClockManager { get; }
        IEnumerable<IAvbTalkerStream> TalkerStreams { get; }
        IEnumerable<IAvbTalkerStream> ConfiguredTalkerStreams { get; }
        IEnumerable<IAvbListenerStream> ListenerStreams { get; }
        IEnumerable<IAvbListenerStream> ConfiguredListenerStreams { get; }

        /// <summary>
        /// Both bandwidth figures are bytes, so they range from 0 to 255.
        /// </summary>
        byte UpLinkNetworkBandwidthUsed { get; }
        byte DownLinkNetworkBandwidthUsed { get; }
        
        void MakeRoute(IEthernetAVBChannel channel, uint slotId);
        void ClearStreamAndDependentChannels(IAvbListenerStream stream);
        /// <summary>
        /// Follows the Try pattern: the talker stream and slot position out values are meaningful
        /// only when it returns true.
        /// </summary>
        bool TryProduceAudio(IEthernetAVBSignal signal, out IAvbTalkerStream talkerStream, out ushort slotPosition);
        bool TryConsumeAudio(IAvbTalkerStream talkerStream, ushort slotIndex, ushort talkerNodeId, IEthernetAVBChannel channel);
        void UpdateStreamSuspendListeningToPoolChannel(IEthernetAVBPoolChannel poolChannel);

        Dictionary<ulong, ushort> GetRoutedSignalIndex(ushort slotValue);
        int GetRoutedSignalSlot(Dictionary<ulong, ushort> streamIdSlotIndexInfo);
        bool EnoughSlots(List<Dictionary<ulong, ushort>> signals);

        event InputRoutingStateChanged InputRoutingChanged;
        event NameChanged SignalNameChanged;
        event NameChanged ChannelNameChanged;
        event NameChanged PoolChanged;
    }

    public interface IEthernetAVBPoolChannel
    {
        bool IsAssigned { get; }
        string Name { get; }
        ushort Slot { get; }
    }

    public interface IEthernetAVBChannel : IDisposable
    {
        string RoutingState { get; }
        bool DisplayRouterPanel();
        bool IsRoutedToAvb { get; }
        bool IsRoutedToPoolChannel(IEthernetAVBPoolChannel poolChannel);
        int RoutedSlotValue { get; }
        void ClearRoute();
        StateVariable PostRouterMeterSv { get; }
        SensorViewModelBase<float> PostRouterMeterViewModel { get; }
        string Name { get; }
        string FullName { get; } // name of what you are used to seeing - like Line Level I/O 1
        ushort UniqueId { get; } // meant to be used as an unique id between venue devices
    }

    public interface IEthernetAVBSignal
    {
        IQNetAddress NodeAddress { get; }
        string NamePrefix { get; }
        string Name { get; set; }
        // readonly because it necessitates a reroute
        ushort Slot { get; }
        string FullName { get; set; }
    }
}
