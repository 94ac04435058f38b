/*
 * Builds talker-side stream objects that store their settings as a packed byte array in a
 * StateVariable and expose a simplified health state. Create chooses the layout by version: 0x0001
 * yields a record that starts with a two-byte version number, and any other value yields the
 * record without it. Set, Clear and the Name setter change the fields and push packed bytes
 * through StreamSv.SetValue. FromByteArray decodes the same field order back into the fields and
 * raises change notifications. Signal names for each slot come from searching the node tree for
 * the node whose configured talker streams contain this stream id.
 */
using System;
using System.Linq;
using System.Text;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    public class AvbTalkerStreamFactory
    {
        /// <summary>
        /// Matches the version exactly: 0x0001 gets AvbTalkerStream1, and 0, unknown or future
        /// numbers all fall back to AvbTalkerStream0.
        /// </summary>
        public static Interfaces.IAvbTalkerStream Create(
            ushort version,
            StateVariable stream,
            StateVariable state)
        {
            switch (version)
            {
                case 0x0001:
                    return new AvbTalkerStream1(stream, state);
                default:
                    return new AvbTalkerStream0(stream, state);
            }
        }
        /// <summary>
        /// Unversioned talker record. Besides stream id, stream DA, format, clock domain, name and
        /// slots, it carries a presentation offset, a listener node id, a traffic class and a
        /// ranking. Each change made through it writes the whole record back to StreamSv.
        /// </summary>
        private class AvbTalkerStream0 : AvbStreamBase, Interfaces.IAvbTalkerStream
        {
            #region - DISPOSABLE METHODS/PROPERTIES -

            /// <summary>
            /// Each class tracks its own flag. AvbTalkerStream1 has a separate one and sets this
            /// one through base.Dispose.
            /// </summary>
            private bool _disposed;

            #endregion - DISPOSABLE METHODS/PROPERTIES -

            #region - MEMBERS -

            protected bool _isConfigured;
            protected UInt64 _streamId;
            protected UInt64 _streamDa;
            /// <summary>
            /// The defaults 2000, 0xFFFF, 0x10 and 0x80 given here are the same values Initialize
            /// restores.
            /// </summary>
            protected UInt64 _presentationOffset = 2000;
            protected UInt16 _listenerNodeId = 0xFFFF;
            protected Byte _trafficClass;
            protected Byte _ranking = 0x10;
            protected Byte _audioVideoFormat;
            protected Byte _mediaClockDomainId = 0x80;
            /// <summary>
            /// Starts empty. Initialize does not touch it; Set and FromByteArray replace it with a
            /// new array.
            /// </summary>
            protected UInt16[] _slotMap = new UInt16[0];
            protected String _name = string.Empty;

            #endregion - MEMBERS -

            #region - CONSTRUCTORS -
            /// <summary>
            /// Keeps the stream StateVariable for writing packed bytes and wraps the state
            /// StateVariable in a TalkerStreamState. Nothing is decoded here.
            /// </summary>
            public AvbTalkerStream0(
                StateVariable stream,
                StateVariable state)
            {
                StreamSv = stream;
                State = new TalkerStreamState(state);
            }

            #endregion - CONSTRUCTORS -

            #region - METHODS -

            /// <summary>
            /// Resets the fields through Initialize, then applies the stream id, the name and a
            /// clone of slotMap, and marks the record configured. Presentation offset, listener
            /// node id, traffic class, ranking, format and clock domain keep their defaults. A null
            /// map becomes empty.
            /// </summary>
            public void Set(ulong streamId, string streamName, ushort[] slotMap)
            {
                if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                Initialize();
                _isConfigured = true;
                _streamId = streamId;
                _streamDa = 0;  // Unused for talker streams
                _name = streamName;

                if (slotMap == null)
                    slotMap = new UInt16[0];
                _slotMap = (UInt16[])slotMap.Clone();

                // NOTE: This is a little redundant given FromByteArray() wont actually do anything for talker streams, but
                // this way if it ever does in the future, everything will still work!
                StreamSv.SetValue(this, ToByteArray());
            }

            /// <summary>
            /// Writes a zero-length array rather than a packed default record, so StreamSv holds no
            /// bytes afterwards and IsConfigured is false.
            /// </summary>
            public void Clear()
            {
                if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                Initialize();
                StreamSv.SetValue(this, new byte[0]);
            }

            /// <summary>
            /// Reads the fields directly rather than through the guarded properties. Slots break to
            /// a new line after every 64th value, so 65 slots give one full line of 64 and a second
            /// line holding one value.
            /// </summary>
            public override string ToString()
            {
                if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                var sb = new StringBuilder();
                sb.AppendLine("StreamID: 0x" + _streamId.ToString("X"));
                sb.AppendLine("StreamDA: 0x" + _streamDa.ToString("X"));
                sb.AppendLine("TalkerPresentationOffset: 0x" + _presentationOffset.ToString("X"));
                sb.AppendLine("ListenerAddress: 0x" + _listenerNodeId.ToString("X"));
                sb.AppendLine("TrafficClass: 0x" + _trafficClass.ToString("X"));
                sb.AppendLine("Ranking: 0x" + _ranking.ToString("X"));
                sb.AppendLine("AudioVideoFormat: 0x" + _audioVideoFormat.ToString("X"));
                sb.AppendLine("MediaClockDomainID: 0x" + _mediaClockDomainId.ToString("X"));
                sb.AppendLine("Name: " + _name);
                sb.AppendLine("Slots: " + _slotMap.Length);
                for (int i = 0; i < _slotMap.Length; i++)
                {
                    sb.Append(" 0x" + _slotMap[i].ToString("X"));
                    if ((i + 1) % 64 == 0)
                        sb.AppendLine();
                }

                return sb.ToString();
            }

            /// <summary>
            /// Gives the allocation size for ToByteArray from the current name and slot map.
            /// Example: name "Out1" with three slots gives 32 + (4×2 + 2 + 2) + (3×2 + 2) = 52
            /// bytes.
            /// </summary>
            protected virtual int SizeOf()
            {
                var dataSize = 32;  // 3 - UINT64 + 2 - UINT16 + 4 - UINT8
                dataSize += (_name.Length * 2) + 2 + 2; // Add the actual bytes for the name (2 bytes per character - Unicode) plus the length byte plus padding
                dataSize += (_slotMap.Length * 2) + 2; // Add the actual bytes for the slotmap (2 bytes per slot) plus the length value

                return dataSize;
            }

            /// <summary>
            /// The field order is the contract with FromByteArray: stream id, stream DA,
            /// presentation offset, listener node id, traffic class, ranking, format, clock domain,
            /// name, a UInt16 slot count, then the slots. Any change here must be matched there and
            /// in AvbTalkerStream1.
            /// </summary>
            protected virtual byte[] ToByteArray()
            {
                var array = new Byte[SizeOf()];
                int index = 0;
                
                ToByteArrayLibrary.ToByteArray(array, _streamId, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _streamDa, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _presentationOffset, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _listenerNodeId, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _trafficClass, ref index);
                ToByteArrayLibrary.ToByteArray(array, _ranking, ref index);
                ToByteArrayLibrary.ToByteArray(array, _audioVideoFormat, ref index);
                ToByteArrayLibrary.ToByteArray(array, _mediaClockDomainId, ref index);
                ToByteArrayLibrary.ToByteArray(array, _name, ref index);

                // Cast to UInt16 to match the decoder. A map of 65536 entries would be counted as
                // 0, while all of its slots are still written.
                UInt16 slotCount = (UInt16)_slotMap.Length;
                ToByteArrayLibrary.ToByteArray(array, slotCount, ref index, true);
                for (int i = 0; i < _slotMap.Length; i++)
                {
                    ToByteArrayLibrary.ToByteArray(array, _slotMap[i], ref index, true);
                }

                return array;
            }

            /// <summary>
            /// Restores every scalar default and clears the name and IsConfigured. It is not
            /// virtual, so AvbTalkerStream1 uses it as it stands, and it leaves _slotMap as it is.
            /// </summary>
            protected void Initialize()
            {
                _isConfigured = false;
                _streamId = 0;
                _streamDa = 0;
                _presentationOffset = 2000;
                _listenerNodeId = 0xFFFF;
                _trafficClass = 0;
                _ranking = 0x10;
                _audioVideoFormat = 0;
                _mediaClockDomainId = 0x80;
                _name = string.Empty;
            }

            /// <summary>
            /// Null input, or any array below 28 bytes, resets to defaults. Otherwise the fields
            /// are read in packing order, and any exception resets the object through the catch,
            /// leaving it unconfigured.
            /// </summary>
            protected override void FromByteArray(Byte[] array)
            {
                if (array == null || array.Length < 28)
                    Initialize();
                else
                {
                    try
                    {
                        _isConfigured = false; // reset in case there is an exception

                        var index = 0;

                        FromByteArrayLibrary.FromByteArray(array, ref _streamId, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _streamDa, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _presentationOffset, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _listenerNodeId, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _trafficClass, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _ranking, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _audioVideoFormat, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _mediaClockDomainId, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _name, ref index);

                        UInt16 slotCount = 0;
                        FromByteArrayLibrary.FromByteArray(array, ref slotCount, ref index, true);
                        // Sized from the decoded count; the loop then reads exactly that many
                        // two-byte slots.
                        _slotMap = new UInt16[slotCount];
                        for (int i = 0; i < _slotMap.Length; i++)
                        {
                            FromByteArrayLibrary.FromByteArray(array, ref _slotMap[i], ref index, true);
                        }

                        // Reached only when every read succeeded, so only a complete decode marks
                        // the record configured.
                        _isConfigured = true;
                    }
                    catch
                    {
                        Initialize();
                    }
                }

                // Raised on every path, including a reset, so views bound to these three
                // properties refresh either way.
                NotifyPropertyChanged("StreamId");
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("SlotMapSignalNames");
            }

            /// <summary>
            /// Walks RootNodeCollection and skips null nodes, nodes marked Busy and nodes without
            /// EthernetAVB. It takes the Address of the first node whose ConfiguredTalkerStreams
            /// include streamId. With no match the id stays 0, and the name is built from 0. The
            /// walk is repeated on every call, so SlotMapSignalNames searches the tree once for
            /// each slot.
            /// </summary>
            protected string GetSignalName(ulong streamId, ushort slotIndex)
            {
                UInt16 listenerNodeId = 0;

                // Search for a matching stream id so we can get the listenerNodeId from the result...
                foreach (Node n in NodeCollectionManager.Instance.RootNodeCollection)
                {
                    if (n != null && !n.Busy && n.EthernetAVB != null)
                    {
                        var res = n.EthernetAVB.ConfiguredTalkerStreams.FirstOrDefault(s => s.StreamId == streamId);
                        if (res != null)
                        {
                            listenerNodeId = n.Address;
                            break;
                        }
                    }
                }

                return EthernetAVUtilities.GetSignalName(listenerNodeId, streamId, slotIndex);
            }

            #endregion - METHODS -

            #region - PROPERTIES -

            public bool IsConfigured
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _isConfigured;
                }
            }

            public UInt64 StreamId
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _streamId;
                }
            }

            public String StreamIdReadable
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return ConvertStreamIdToString(_streamId);
                }
            }

            public UInt64 StreamDa
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _streamDa;
                }
            }

            public String StreamDaReadable
            {
                get
                {
                    return ConvertStreamDaToString(_streamDa);
                }
            }

            public UInt64 PresentationOffset
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _presentationOffset;
                }
            }

            public UInt16 ListenerNodeId
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _listenerNodeId;
                }
            }

            /// <summary>
            /// Reverses BitConverter's host-order bytes so the high byte prints first. The default
            /// 0xFFFF shows as "FF-FF (65535)" on any host, because both bytes are equal.
            /// </summary>
            public String ListenerNodeIdReadable
            {
                get
                {
                    // Note: Literally have to reverse the bytes to make it display correctly due to endianness
                    byte[] b = BitConverter.GetBytes(_listenerNodeId);
                    Array.Reverse(b);
                    return BitConverter.ToString(b) + " (" + _listenerNodeId + ")";
                }
            }

            public Byte TrafficClass
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _trafficClass;
                }
            }

            public Byte Ranking
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _ranking;
                }
            }

            public Byte AudioVideoFormat
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _audioVideoFormat;
                }
            }

            public String AudioVideoFormatReadable
            {
                get
                {
                    // Only format 0 has a label; every other byte reads as not supported.
                    switch (_audioVideoFormat)
                    {
                        case 0x00:
                            return "61883-6 AM824 LPCM audio";
                        default:
                            return "Not Supported";
                    }
                }
            }

            public Byte MediaClockDomainId
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _mediaClockDomainId;
                }
            }

            /// <summary>
            /// Returns a clone, so callers cannot change the map that gets packed. There is no
            /// setter here; the map is replaced through Set or by decoding.
            /// </summary>
            public UInt16[] SlotMap
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");
                    
                    return (UInt16[])_slotMap.Clone();
                }
            }

            /// <summary>
            /// Returns an array containing the names of the stream signals which should be usable for binding.
            /// </summary>
            public String[] SlotMapSignalNames
            {
                // Empty until the record is configured. Otherwise entry i names slot i, using the
                // node address that GetSignalName finds for this stream id.
                get
                {
                    if (_slotMap == null || !_isConfigured)
                        return new String[0];

                    var result = new string[_slotMap.Length];
                    
                    for (UInt16 i = 0; _slotMap != null && i < _slotMap.Length; i++)
                    {
                        string signalName = GetSignalName(_streamId, i);
                        result[i] = signalName;
                    }
                    
                    return result;
                }
            }

            public String Name
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    return _name;
                }
                // Null is stored as an empty string. Strings compare by value, so an unchanged
                // name does nothing; any other name repacks the record and raises the Name
                // notification.
                set
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStream0");

                    if (value == null)
                        value = string.Empty;

                    if (_name != value)
                    {
                        _name = value;
                        StreamSv.SetValue(this, ToByteArray());
                        NotifyPropertyChanged("Name");
                    }
                }
            }

            #endregion - PROPERTIES -

            #region - DISPOSABLE METHODS -

            /// <summary>
            /// Repeat calls return at once; base.Dispose runs before the flag is set.
            /// </summary>
            public override void Dispose()
            {
                if (_disposed) return;

                base.Dispose();
                _disposed = true;
            }

            #endregion - DISPOSABLE METHODS -
        }

        /// <summary>
        /// Versioned talker layout: the same fields as the base class, with a two-byte version
        /// number packed first and expected first when decoding.
        /// </summary>
        private class AvbTalkerStream1 : AvbTalkerStream0
        {
            #region - DISPOSABLE METHODS/PROPERTIES -

            private bool _disposed;

            #endregion - DISPOSABLE METHODS/PROPERTIES -

            #region - MEMBERS -

            /// <summary>
            /// Written at the front of every packed record; nothing in this class changes it.
            /// </summary>
            private UInt16 _versionNumber = 0x0001;

            #endregion - MEMBERS -

            #region - CONSTRUCTORS -

            public AvbTalkerStream1(
                StateVariable stream,
                StateVariable state)
                : base(stream, state)
            { }

            #endregion - CONSTRUCTORS -

            #region - METHODS -

            /// <summary>
            /// Two bytes more than the unversioned size, to hold the version. Name "Out1" with
            /// three slots gives 34 + 12 + 8 = 54 bytes.
            /// </summary>
            protected override int SizeOf()
            {
                var dataSize = 34;  // version(2) + 3 - UINT64(24) + 2 - UINT16(4) + 4 - UINT8(4)
                dataSize += (_name.Length * 2) + 2 + 2; // Add the actual bytes for the name (2 bytes per character - Unicode) plus the length byte plus padding
                dataSize += (_slotMap.Length * 2) + 2; // Add the actual bytes for the slotmap (2 bytes per slot) plus the length value

                return dataSize;
            }

            /// <summary>
            /// Writes the version, then the base layout's fields in the same order.
            /// </summary>
            protected override byte[] ToByteArray()
            {
                var array = new Byte[SizeOf()];
                int index = 0;

                ToByteArrayLibrary.ToByteArray(array, _versionNumber, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _streamId, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _streamDa, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _presentationOffset, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _listenerNodeId, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _trafficClass, ref index);
                ToByteArrayLibrary.ToByteArray(array, _ranking, ref index);
                ToByteArrayLibrary.ToByteArray(array, _audioVideoFormat, ref index);
                ToByteArrayLibrary.ToByteArray(array, _mediaClockDomainId, ref index);
                ToByteArrayLibrary.ToByteArray(array, _name, ref index);

                UInt16 slotCount = (UInt16)_slotMap.Length;
                ToByteArrayLibrary.ToByteArray(array, slotCount, ref index, true);
                for (int i = 0; i < _slotMap.Length; i++)
                {
                    ToByteArrayLibrary.ToByteArray(array, _slotMap[i], ref index, true);
                }

                return array;
            }

            /// <summary>
            /// The minimum length is 30, two more than the unversioned check, to allow for the
            /// prefix. Null or shorter input resets through the shared Initialize.
            /// </summary>
            protected override void FromByteArray(Byte[] array)
            {
                if (array == null || array.Length < 30)
                    Initialize();
                else
                {
                    try
                    {
                        _isConfigured = false; // reset in case there is an exception

                        var index = 0;
                        // Read only to move the index past the prefix; the layout is already fixed
                        // by the class that Create chose.
                        UInt16 versionNumber = 0;

                        FromByteArrayLibrary.FromByteArray(array, ref versionNumber, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _streamId, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _streamDa, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _presentationOffset, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _listenerNodeId, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _trafficClass, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _ranking, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _audioVideoFormat, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _mediaClockDomainId, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _name, ref index);

                        UInt16 slotCount = 0;
                        FromByteArrayLibrary.FromByteArray(array, ref slotCount, ref index, true);
                        _slotMap = new UInt16[slotCount];
                        for (int i = 0; i < _slotMap.Length; i++)
                        {
                            FromByteArrayLibrary.FromByteArray(array, ref _slotMap[i], ref index, true);
                        }

                        _isConfigured = true;
                    }
                    catch
                    {
                        Initialize();
                    }
                }

                NotifyPropertyChanged("StreamId");
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("SlotMapSignalNames");
            }

            #endregion - METHODS -

            #region - DISPOSABLE METHODS -

            /// <summary>
            /// Calls the base Dispose, which sets the base flag, then sets this class's own flag.
            /// </summary>
            public override void Dispose()
            {
                if (_disposed) return;

                base.Dispose();
                _disposed = true;
            }

            #endregion - DISPOSABLE METHODS -
        }

        /// <summary>
        /// Interprets the raw value of the talker state StateVariable for display.
        /// </summary>
        private class TalkerStreamState : AvbStreamStateBase
        {
            #region - DISPOSABLE METHODS/PROPERTIES -

            private bool _disposed;

            #endregion - DISPOSABLE METHODS/PROPERTIES -

            #region - METHODS -

            public TalkerStreamState(StateVariable streamState) : base(streamState) { }

            /// <summary>
            /// 0 and 2 give GOOD, 1 gives WARNING, and 3 and 4 give BAD. The BAD preset also covers
            /// any other value, such as 0x05.
            /// </summary>
            public override AvbConstants.StreamState Visible
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbTalkerStreamState");

                    var v = this.Value;
                    var visibleState = AvbConstants.StreamState.BAD;

                    switch (v)
                    {
                        case 0x00:
                        case 0x02:
                            visibleState = AvbConstants.StreamState.GOOD;
                            break;
                        case 0x01:
                            visibleState = AvbConstants.StreamState.WARNING;
                            break;
                        case 0x03:
                        case 0x04:
                            visibleState = AvbConstants.StreamState.BAD;
                            break;
                    }

                    return visibleState;
                }
            }

            #endregion - METHODS -

            #region - DISPOSABLE METHODS -

            /// <summary>
            /// Repeat calls return at once; the flag is set only after base.Dispose returns.
            /// </summary>
            public override void Dispose()
            {
                if (_disposed) return;

                base.Dispose();
                _disposed = true;
            }

            #endregion - DISPOSABLE METHODS -
        }
    }
}
