/*
 * Works out talker and listener stream routing for one AVB device. The derived class supplies the
 * device node, its streams, channels, pool channels and signals. Producing audio finds or
 * configures a talker stream that carries a signal's slot, and returns the slot's position in that
 * stream's slot map. Consuming audio maps that position to a free local pool slot in a matching or
 * spare listener stream, then routes a channel to that slot. Free slots are always recomputed from
 * the pool channels minus the slots used by configured listener streams. Once
 * SetupStreamDelegates(true) is called, any property change on a stream recomputes the up-link and
 * down-link bandwidth percentages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Networking;
using System.Text;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// Stream and slot state belongs to the derived class; this base only reads it through the
    /// abstract members and writes it back through Set, SlotMap and Clear on the streams.
    /// </summary>
    public abstract class AvbDeviceViewModelBase : IEthernetAVB, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// A static mode shared by every instance through SlotsPerStreamMode.
        /// </summary>
        public enum ChannelMode { SINGLE, MULTI };
        /// <summary>
        /// CENT scales the bandwidth ratios to percent, and ACTUAL_USAGE is the percentage of
        /// _linkType that counts as usable capacity.
        /// </summary>
        private const int CENT = 100;
        private const int ACTUAL_USAGE = 75;
        /// <summary>
        /// Bandwidth percentages rounded to whole numbers; they are recomputed from the configured
        /// stream slot map lengths.
        /// </summary>
        private byte _upLinkNetworkBandwidthUsed = 0;
        private byte _downLinkNetworkBandwidthUsed = 0;
        protected uint _linkType;

        /// <summary>
        /// Marks a listener slot map entry that is not mapped to any local slot;
        /// GetRoutedSignalIndex also reads it as "no routed signal".
        /// </summary>
        public const ushort LISTENER_SLOT_IGNORED = 65535;
        /// <summary>
        /// {0} receives the talker node id of the last listener stream that matched, or 0 if none
        /// did.
        /// </summary>
        public const string FormatTalkerSignalNameFailed = "<Routed Signal - Unable to resolve Signal Name from device {0}>";
        /// <summary>
        /// Filled with the signal's node, this device's name and the signal's full name.
        /// </summary>
        public const string FormatTalkerSignalName = "{0} : {1} : {2}";

        public abstract void MakeRoute(IEthernetAVBChannel channel, uint slotId);

        #region Abstract Properties

        public abstract AvbSignalList Signals { get; }
        public abstract IEnumerable<IEthernetAVBChannel> Channels { get; }
        public abstract IEnumerable<AvbChannelGroup> HierarchicalChannelGroups { get; }
        public abstract IEnumerable<IEthernetAVBPoolChannel> PoolChannels { get; }
        public abstract AvbMediaClockManagerViewModel MediaClockManager { get; }
        public abstract IEnumerable<IAvbTalkerStream> TalkerStreams { get; }
        public abstract IEnumerable<IAvbListenerStream> ListenerStreams { get; }
        protected abstract Node Device { get; }

        #endregion

        /// <summary>
        /// Static, so every device view model sees the same value.
        /// </summary>
        public static ChannelMode SlotsPerStreamMode { get; set; }

        #region Public properties

        public ushort NodeId { get { return Device.Address; } }

        public IEnumerable<IAvbTalkerStream> ConfiguredTalkerStreams
        {
            get
            {
                return TalkerStreams.Where(x => x.IsConfigured);
            }
        }

        public IEnumerable<IAvbListenerStream> ConfiguredListenerStreams
        {
            get
            {
                return ListenerStreams.Where(x => x.IsConfigured);
            }
        }

        public byte UpLinkNetworkBandwidthUsed 
        {
            get { return _upLinkNetworkBandwidthUsed; }
            private set
            {
                _upLinkNetworkBandwidthUsed = value;
                NotifyPropertyChanged("UpLinkNetworkBandwidthUsed");
            }
        }

        public byte DownLinkNetworkBandwidthUsed 
        {
            get { return _downLinkNetworkBandwidthUsed; }
            private set
            {
                _downLinkNetworkBandwidthUsed = value;
                NotifyPropertyChanged("DownLinkNetworkBandwidthUsed");
            }
        }

        /// <summary>
        /// Rebuilt on every read, so each access sees the current streams. A slot is listed only if
        /// it belongs to a pool channel and no configured listener stream uses it. Two pool
        /// channels with the same slot would make Add throw. If a stream's slot map throws, the
        /// error is logged and that stream is skipped, possibly after some of its slots were
        /// already marked. Callers take element [0] as the next slot to assign.
        /// </summary>
        protected virtual List<ushort> AvailableSlotNumbers
        {
            get
            {
                Dictionary<ushort, bool> availableSlots = new Dictionary<ushort, bool>(PoolChannels.Count());
                foreach (IEthernetAVBPoolChannel poolChannel in PoolChannels)
                {
                    availableSlots.Add(poolChannel.Slot, false);
                }

                foreach (IAvbListenerStream stream in ConfiguredListenerStreams)
                {
                    try
                    {
                        foreach (ushort slot in stream.SlotMap)
                        {
                            if (availableSlots.ContainsKey(slot))
                                availableSlots[slot] = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        RenriRa.Log(0, logType.LT_Critical, logCategory.C_Application, logPriority.P_High, DateTime.Now, "AvailableSlotNumbers", ex.ToString());
                    }
                }

                List<ushort> returnList = new List<ushort>();
                foreach (ushort s in availableSlots.Keys)
                {
                    if (!availableSlots[s])
                        returnList.Add(s);
                }

                return returnList;
            }
        }

        /// <summary>
        /// Reverses the caller's array in place. The result holds channelID's bytes at 0-1 and the
        /// reversed address at offset 2, so the address must be at most 6 bytes long. On a
        /// little-endian machine, a MAC 00-11-22-33-44-55 with id 1 reads back as
        /// 0x0011223344550001: the address in its original order sits in the high bits and the id
        /// in the low 16 bits.
        /// </summary>
        private static byte[] BuildStreamIDByteArray(byte[] streamID, ushort channelID)
        {
            Array.Reverse(streamID);

            byte[] iaStreamID = new byte[8];
            streamID.CopyTo(iaStreamID, 2);

            byte[] temp0 = BitConverter.GetBytes(channelID);
            temp0.CopyTo(iaStreamID, 0);

            return iaStreamID;
        }

        /// <summary>
        /// Returns 0 when an online node has no discovery entry or no TCP/IP network info, or when
        /// any step throws (the exception is logged). An offline node uses its IQ address bytes in
        /// place of the MAC.
        /// </summary>
        private ulong GenerateStreamId(Node node, IAvbTalkerStream stream)
        {
            ulong returnVal = 0;

            if (node.Online)
            {
                try
                {
                    NodeCollectionManager ncm = NodeCollectionManager.Instance;
                    DiscoveryManager dm = ncm.DiscoveryManager;
                    OnlineNode onlineNode = dm.GetOnlineNode(node.Address);
                    if (onlineNode != null)
                    {
                        TCPIPNetworkInfo net_info = onlineNode.NetInfo as TCPIPNetworkInfo;
                        if (net_info != null)
                        {
                            ushort unique_id = CreateUniqueIdForStreamId(stream);

                            // Build the stream ID using the physical MAC. Grab a copy so that the original array isn't mucked with.
                            byte[] iaStreamID = BuildStreamIDByteArray((byte[])net_info.MacAddr.Clone(), unique_id);

                            returnVal = BitConverter.ToUInt64(iaStreamID, 0);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    RenriRa.Log(ex);
                }
            }
            else
            {
                ushort unique_id = CreateUniqueIdForStreamId(stream);

                // Build the stream ID using the IQAddress. Grab a copy so that the original array isn't mucked with.
                byte[] iaStreamID = BuildStreamIDByteArray(node.IQAddress.ToByteArray(), unique_id);

                returnVal = BitConverter.ToUInt64(iaStreamID, 0);
            }

            return returnVal;
        }

        /// <summary>
        /// Supplies the 16-bit part that tells this device's talker streams apart.
        /// </summary>
        protected abstract ushort CreateUniqueIdForStreamId(IAvbTalkerStream stream);

        #endregion

        #region Public methods

        /// <summary>
        /// An existing configured talker stream that already carries the slot is reused, and no new
        /// stream is set up for it. Otherwise the first unconfigured talker stream is configured
        /// with a generated id, the signal name and CreateTalkerSlotMap's map, and the slot's index
        /// in that map is returned. It returns false when no talker stream is free, or when the new
        /// map does not contain the signal's slot.
        /// </summary>
        public virtual bool TryProduceAudio(IEthernetAVBSignal signal, out IAvbTalkerStream talkerStream, out ushort slotIndex)
        {
            talkerStream = ConfiguredTalkerStreams.FirstOrDefault(x => x.SlotMap.Contains(signal.Slot));
            slotIndex = 0;
            if (talkerStream != null)
            {
                int position = Array.IndexOf(talkerStream.SlotMap, signal.Slot);
                if ((position < 0) || (position >= talkerStream.SlotMap.Length))
                {
                    return false;
                }
                else
                {
                    slotIndex = (ushort)position;
                    return true;
                }
            }

            ///Find available talker stream
            talkerStream = TalkerStreams.FirstOrDefault(x => !x.IsConfigured);
            if (talkerStream == null)
            {
                return false;
            }

            talkerStream.Set(GenerateStreamId(Device, talkerStream), signal.Name, CreateTalkerSlotMap(signal));

            int newPosition = Array.IndexOf(talkerStream.SlotMap, signal.Slot);
            if ((newPosition < 0) || (newPosition >= talkerStream.SlotMap.Length))
            {
                return false;
            }
            else
            {
                slotIndex = (ushort)newPosition;
                return true;
            }
        }

        /// <summary>
        /// slotPosition is the index returned by TryProduceAudio on the talker device. If a
        /// configured listener stream already has the talker's stream id, that position is reused
        /// when it is already mapped, or filled with the first free slot. Otherwise the first
        /// unconfigured listener stream is set up for the talker with a fresh map. Each success
        /// routes the channel to the local slot and notifies the stream's StreamSv.
        /// </summary>
        public virtual bool TryConsumeAudio(IAvbTalkerStream talkerStream, ushort slotPosition, ushort talkerNodeId, IEthernetAVBChannel channel)
        {
            //Check if listener stream exists already. If so add talker slot's slot to slot map
            IAvbListenerStream listenerStream = ConfiguredListenerStreams.FirstOrDefault(x => x.StreamId == talkerStream.StreamId);
            if (listenerStream != null)
            {
                // Slot position could exceed the size of listener stream slot map
                if (slotPosition >= listenerStream.SlotMap.Length)
                {
                    return false;
                }
                ///If not available, need to find unconfigured listener stream
                if (listenerStream.SlotMap[slotPosition] != LISTENER_SLOT_IGNORED)
                {
                    MakeRoute(channel, listenerStream.SlotMap[slotPosition]);

                    // Fire Listener Stream property changed event so that Device-IO check box can be checked
                    if (listenerStream.StreamSv != null)
                    {
                        listenerStream.StreamSv.FireAppNotification(this, eSvChangeType.Value);
                    }
                    return true;
                }

                ///if an appropriate slot is available
                if (AvailableSlotNumbers.Count > 0)
                {
                    // The map is modified on a copy and then assigned back as a new array, so the
                    // stream receives it through its SlotMap setter.
                    ushort[] slotMap = listenerStream.SlotMap.Clone() as ushort[];
                    slotMap[slotPosition] = AvailableSlotNumbers[0];
                    listenerStream.SlotMap = slotMap;
                    MakeRoute(channel, slotMap[slotPosition]);

                    if (listenerStream.StreamSv != null)
                    {
                        listenerStream.StreamSv.FireAppNotification(this, eSvChangeType.Value);
                    }
                    return true;
                }
            }
            else
            {
                // Verify that there is not already an existing listener stream that we can utilize
                listenerStream = ListenerStreams.FirstOrDefault(x => !x.IsConfigured);
                List<ushort> slots = AvailableSlotNumbers;

                if (listenerStream != null && slots.Count > 0)
                {
                    // The listener map has one entry per talker slot. Every entry except the
                    // requested position stays LISTENER_SLOT_IGNORED.
                    ushort[] slotMap = new ushort[talkerStream.SlotMap.Length];
                    for (int i = 0; i < slotMap.Length; i++)
                    {
                        slotMap[i] = LISTENER_SLOT_IGNORED; //ipWorks magic number for unused Slot
                    }

                    slotMap[slotPosition] = slots[0];
                    listenerStream.Set(talkerStream.StreamId, talkerNodeId, talkerStream.Name, slotMap);
                    MakeRoute(channel, slotMap[slotPosition]);

                    // Fire Listener Stream property changed event so that Device-IO check box can be checked
                    if (listenerStream.StreamSv != null)
                    {
                        listenerStream.StreamSv.FireAppNotification(this, eSvChangeType.Value);
                    }
                    
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Channels are unrouted before the stream is cleared, because their match is tested
        /// against the stream's slot map while it is still set. A RoutedSlotValue of -1 means the
        /// channel has no route.
        /// </summary>
        public void ClearStreamAndDependentChannels(IAvbListenerStream stream)
        {
            // Fire Listener Stream property changed event so that Device-IO check box can be un-checked
            if (stream == null || !stream.IsConfigured)
                return;

            foreach (IEthernetAVBChannel channel in Channels)
            {
                int slot = channel.RoutedSlotValue;
                if (slot != -1 && stream.SlotMap.Contains((ushort)slot))
                    channel.ClearRoute();
            }
            stream.Clear();

            if (stream.StreamSv != null)
            {
                stream.StreamSv.FireAppNotification(this, eSvChangeType.Value);
            }
        }

        /// <summary>
        /// Removes the pool channel's slot from the first configured listener stream that uses it.
        /// If that leaves every entry LISTENER_SLOT_IGNORED, the whole listener stream is cleared
        /// and the talker node is asked to drop its stream if no listeners remain. Otherwise only
        /// the shortened map is stored.
        /// </summary>
        public void UpdateStreamSuspendListeningToPoolChannel(IEthernetAVBPoolChannel poolChannel)
        {
            if (poolChannel == null)
                return;

            IAvbListenerStream parentStream = ConfiguredListenerStreams.FirstOrDefault(x => x.SlotMap.Contains(poolChannel.Slot));
            if (parentStream != null)
            {
                ulong streamId = parentStream.StreamId;
                ushort[] slotMap = parentStream.SlotMap.Clone() as ushort[];

                int rmIdx = Array.IndexOf(slotMap, poolChannel.Slot);
                slotMap[rmIdx] = LISTENER_SLOT_IGNORED;

                if (slotMap.Count(x => x == LISTENER_SLOT_IGNORED) == slotMap.Length)
                {
                    // The talker node id and the stream id are read before the stream is cleared,
                    // then passed on afterwards.
                    ushort talkerNodeId = parentStream.TalkerNodeId;

                    ClearStreamAndDependentChannels(parentStream);

                    EthernetAVUtilities.ClearTalkerStreamIfNoListeners(NodeCollectionManager.Instance.AvbNodeList, talkerNodeId, streamId);
                }
                else
                {
                    parentStream.SlotMap = slotMap;
                }
            }
        }

        /// <summary>
        /// This is the talker-side half of a lookup. For every configured talker stream whose map
        /// contains signalSlot, it gives stream id → index in that map. GetRoutedSignalSlot on a
        /// listener device turns the result into a local slot.
        /// </summary>
        public Dictionary<ulong, ushort> GetRoutedSignalIndex(ushort signalSlot)
        {
            Dictionary<ulong, ushort> streamIdNSlotIndexList = new Dictionary<ulong, ushort>();
            if (signalSlot == LISTENER_SLOT_IGNORED)                //if there is no routed signal
                return streamIdNSlotIndexList;
            else
            {
                foreach (IAvbTalkerStream talkerStream in ConfiguredTalkerStreams)
                {
                    for (ushort index = 0; index < talkerStream.SlotMap.Length; index++)
                    {
                        if (talkerStream.SlotMap[index] == signalSlot)
                        {
                            streamIdNSlotIndexList.Add(talkerStream.StreamId, index);
                        }
                    }
                }
            }

            // If none found, retrun and empty list
            return streamIdNSlotIndexList;
        }

        /// <summary>
        /// Returns the first mapped local slot found, in configured listener stream order, or -1
        /// when no listener stream carries any of the given stream ids at a mapped index.
        /// Exceptions from one stream are logged and the scan goes on.
        /// </summary>
        public int GetRoutedSignalSlot(Dictionary<ulong, ushort> streamIdSlotIndexInfo)
        {
            foreach (IAvbListenerStream stream in ConfiguredListenerStreams)
            {
                try
                {
                    ushort slotIndex = 0;
                    if (streamIdSlotIndexInfo.TryGetValue(stream.StreamId, out slotIndex) && stream.SlotMap.Length > slotIndex)
                    {
                        if (stream.SlotMap[slotIndex] != LISTENER_SLOT_IGNORED)
                        {
                            return stream.SlotMap[slotIndex];
                        }
                    }
                }
                catch (Exception ex)
                {
                    RenriRa.Log(0, logType.LT_Critical, logCategory.C_Application, logPriority.P_High, DateTime.Now, "GetRoutedSignalSlot", ex.ToString());
                }
            }

            return -1;
        }

        /// <summary>
        /// Each entry is a GetRoutedSignalIndex result. Signals that already have a local slot need
        /// none. For example, three signals of which one is already routed need two free slots. A
        /// null list needs zero and returns true.
        /// </summary>
        public bool EnoughSlots(List<Dictionary<ulong, ushort>> signals)
        {
            int slotCount = 0;

            int signalsCount = 0;
            if (signals != null) {
                signalsCount = signals.Count;
            }
            
            for (int i = 0; i < signalsCount; i++)
            {
                int value = GetRoutedSignalSlot(signals[i]);
                if (value == -1)
                {
                    slotCount++;
                }
            }

            return (AvailableSlotNumbers.Count >= slotCount);
        }

        /// <summary>
        /// Uses the first configured listener stream whose map contains the slot. For a local
        /// talker, a missing talker stream or an index past its map stops the search, and the
        /// failure text is returned. A signal missing from Signals moves on to the next listener
        /// stream.
        /// </summary>
        public string GetTalkerSignalName(ushort slot)
        {
            ushort talkerNodeId = 0;
            foreach (IAvbListenerStream stream in ConfiguredListenerStreams)
            {
                ushort[] slotMap = stream.SlotMap;
                int index = Array.FindIndex(slotMap, x => x == slot);
                if (index != -1)
                {
                    talkerNodeId = stream.TalkerNodeId;
                    if (stream.TalkerNodeId == this.NodeId)
                    {
                        // Find signal name from here
                        IAvbTalkerStream talkerStream = ConfiguredTalkerStreams.FirstOrDefault(x => x.StreamId == stream.StreamId);
                        if (talkerStream == null || index >= talkerStream.SlotMap.Length)
                        {
                            break;
                        }

                        IEthernetAVBSignal foundSignal = null;
                        if (Signals.TryGetValue(talkerStream.SlotMap[index], out foundSignal))
                        {
                            return string.Format(FormatTalkerSignalName, foundSignal.NodeAddress.node, Device.Name, foundSignal.FullName);
                        }
                    }
                    else
                    {
                        return EthernetAVUtilities.GetSignalName(stream.TalkerNodeId, stream.StreamId, Convert.ToUInt16(index));
                    }
                }
            }

            return string.Format(FormatTalkerSignalNameFailed, talkerNodeId);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Also true for a slot that belongs to no pool channel, since only pool slots can be
        /// listed as free.
        /// </summary>
        public bool IsPoolChannelAssigned(IEthernetAVBPoolChannel poolChannel)
        {
            if (poolChannel == null)
                return false;

            return !this.AvailableSlotNumbers.Contains(poolChannel.Slot);
        }

        /// <summary>
        /// Bits per second for a stream of n channels: 24n + 52 bytes per frame, with 60 as the
        /// floor, plus 20, times 8000 frames and 8 bits. For n = 2: 100 → 120 → 7,680,000. For n =
        /// 0 it returns 0.
        /// </summary>
        private static uint NetworkBandwidthForAStream(int channelsInStream)
        {
            if (channelsInStream == 0) return 0;

            // Total bandwidth for a single channel in the stream
            uint totalBandwidthPerChannel = (uint)(32 * channelsInStream / 8) * 6 + 52;

            // Total bandwidth transmited
            uint eachLinkBandwidth = (Math.Max(totalBandwidthPerChannel, 60) + 20);

            // Total bandwidth per second in bits
            uint networkBandwidthPerSec = 8000 * eachLinkBandwidth * 8;

            return networkBandwidthPerSec;
        }
        #endregion

        /// <summary>
        /// The default talker map carries only the signal's own slot, so TryProduceAudio returns
        /// index 0. Overrides may return longer maps.
        /// </summary>
        protected virtual ushort[] CreateTalkerSlotMap(IEthernetAVBSignal signal)
        {
            return new ushort[] { signal.Slot };
        }

        protected virtual IAvbTalkerStream FindUnConfiguredTalkerForTransport()
        {
            return TalkerStreams.FirstOrDefault(x => !x.IsConfigured);
        }

        #region IDisposable members

        public abstract event InputRoutingStateChanged InputRoutingChanged;

        public abstract event NameChanged SignalNameChanged;

        public abstract event NameChanged ChannelNameChanged;

        public abstract event NameChanged PoolChanged; 

        private bool _disposed;

        /// <summary>
        /// Attaching first computes both bandwidth values once, so they are current before any
        /// stream changes.
        /// </summary>
        protected void SetupStreamDelegates(bool attach)
        {
            if (attach)
            {
                TalkerStream_PropertyChanged(null, null);
                ListenerStream_PropertyChanged(null, null);
            }
            SetDelegates(attach);
        }

        private void TalkerStream_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Capacity is (_linkType / 100, integer division) × 75. With _linkType 100,000,000,
            // that is 75,000,000. One 2-slot stream then gives 7,680,000 × 100 / 75,000,000 =
            // 10.24 → 10. If _linkType is below 100 the divisor is 0, and the division throws. A
            // decimal result above 255 throws on the byte cast.
            decimal temp0 = (_linkType / CENT) * ACTUAL_USAGE;
            decimal temp1 = ConfiguredTalkerStreams.Sum(x => NetworkBandwidthForAStream(x.SlotMap.Length));
            UpLinkNetworkBandwidthUsed = (byte)Math.Round(((temp1 * CENT) / temp0), MidpointRounding.AwayFromZero);
        }

        private void ListenerStream_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            decimal temp0 = (_linkType / CENT) * ACTUAL_USAGE;
            decimal temp1 = ConfiguredListenerStreams.Sum(x => NetworkBandwidthForAStream(x.SlotMap.Length));
            DownLinkNetworkBandwidthUsed = (byte)Math.Round(((temp1 * CENT) / temp0), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Each handler is removed before it is added, so repeated attach calls leave exactly one
        /// subscription per stream. Only the streams enumerated at the time are affected.
        /// </summary>
        private void SetDelegates(bool attach)
        {
            foreach (IAvbListenerStream stream in ListenerStreams)
            {
                stream.PropertyChanged -= ListenerStream_PropertyChanged;
                if (attach) stream.PropertyChanged += ListenerStream_PropertyChanged;
            }

            foreach (IAvbTalkerStream stream in TalkerStreams)
            {
                stream.PropertyChanged -= TalkerStream_PropertyChanged;
                if (attach) stream.PropertyChanged += TalkerStream_PropertyChanged;
            }
        }


        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Detaches the stream handlers once; later calls do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (_disposed) return;

            SetDelegates(false);
            _disposed = true;
        }
        #endregion

    }
}
