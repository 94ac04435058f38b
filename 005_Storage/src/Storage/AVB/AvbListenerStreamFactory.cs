/*
 * Builds listener-side stream objects that keep their settings as a packed byte array inside a
 * StateVariable and report a simplified health state. Create picks the record layout from the
 * version number. 0x0001 gives a layout that starts with a two-byte version, and any other value
 * gives the layout without it. Set and the property setters change the fields, pack them with
 * ToByteArray and push the bytes through StreamSv.SetValue. FromByteArray does the reverse: it
 * unpacks a record into the same fields in the same order and raises change notifications.
 * ListenerStreamState wraps the second StateVariable and maps its raw value onto GOOD, WARNING or
 * BAD for display.
 */
using System;
using System.Linq;
using System.Text;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    public class AvbListenerStreamFactory
    {
        /// <summary>
        /// Matches the version exactly, so 0x0000 and any unrecognised number such as 0x0002 both
        /// get the unversioned AvbListenerStream0 layout. Both StateVariables are handed on to the
        /// chosen class unchanged.
        /// </summary>
        public static Interfaces.IAvbListenerStream Create(
            ushort version,
            StateVariable stream,
            StateVariable streamState)
        {
            switch (version)
            {
                case 0x0001:
                    return new AvbListenerStream1(stream, streamState);
                default:
                    return new AvbListenerStream0(stream, streamState);
            }
        }

        /// <summary>
        /// Unversioned listener record. The fields hold the decoded stream settings, and every
        /// change made through this object is packed again and written back to StreamSv, so the
        /// StateVariable mirrors the fields.
        /// </summary>
        private class AvbListenerStream0 : AvbStreamBase, Interfaces.IAvbListenerStream
        {
            #region - DISPOSABLE METHODS/PROPERTIES -

            /// <summary>
            /// Each class tracks its own flag. AvbListenerStream1 keeps a separate one, but its
            /// Dispose calls this class's Dispose, which sets this flag, so the guards in the
            /// properties below throw afterwards.
            /// </summary>
            private bool _disposed;

            #endregion - DISPOSABLE METHODS/PROPERTIES -

            #region - MEMBERS -

            /// <summary>
            /// True only after Set or after a FromByteArray in which every read succeeded.
            /// Initialize clears it, and SlotMapSignalNames returns an empty array while it is
            /// false.
            /// </summary>
            protected bool _isConfigured;
            protected UInt64 _streamId;
            protected UInt64 _streamDa;
            protected UInt16 _talkerNodeId;
            protected Byte _audioVideoFormat;
            /// <summary>
            /// The same 0x80 is restored by Initialize, and the other fields start at the values
            /// Initialize assigns, so a fresh record and a reset one pack to identical bytes.
            /// </summary>
            protected Byte _mediaClockDomainId = 0x80;
            /// <summary>
            /// Every assignment in this class supplies a real array: Set clones one, the setter and
            /// Initialize substitute an empty one for null, and FromByteArray creates one. SizeOf
            /// and ToByteArray rely on this when they read Length.
            /// </summary>
            protected UInt16[] _slotMap = new UInt16[0];
            protected String _name = string.Empty;

            #endregion - MEMBERS -

            #region - CONSTRUCTORS -

            /// <summary>
            /// Keeps the stream StateVariable as the target for packed bytes and wraps the state
            /// StateVariable in a ListenerStreamState. No fields are read from either variable
            /// here.
            /// </summary>
            public AvbListenerStream0(
                StateVariable stream,
                StateVariable streamState)
            {
                StreamSv = stream;
                State = new ListenerStreamState(streamState);
            }

            #endregion - CONSTRUCTORS -

            #region - METHODS -

            /// <summary>
            /// Replaces the whole record. Initialize first returns every field to its default,
            /// which is format 0 and clock domain 0x80. The given values are then applied and the
            /// record is marked configured. The slot map is cloned, so a caller who later edits its
            /// own array does not change what was packed. A null map becomes an empty one.
            /// </summary>
            public void Set(
                UInt64 streamId,
                UInt16 talkerNodeId,
                string name,
                UInt16[] slotMap)
            {
                if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                Initialize();
                _isConfigured = true;
                _streamId = streamId;
                _streamDa = 0;  // Unused for talker streams
                _talkerNodeId = talkerNodeId;
                _name = name;

                if (slotMap == null)
                    slotMap = new UInt16[0];
                _slotMap = (UInt16[])slotMap.Clone();

                // NOTE: this is actually kinda redundant because this method is only really intended for self-management, but this
                // at least reflects the internal state in the StateVariable!
                StreamSv.SetValue(this, ToByteArray());
            }

            /// <summary>
            /// Resets the fields and writes a zero-length array rather than a packed default
            /// record. Afterwards StreamSv holds no bytes and IsConfigured is false.
            /// </summary>
            public void Clear()
            {
                if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                Initialize();
                StreamSv.SetValue(this, new byte[0]);
            }

            /// <summary>
            /// Builds the text through the guarded public properties, so it throws once the object
            /// is disposed. Slot values go on one line with a line break after every 64th. For 130
            /// slots the breaks fall after slots 64 and 128, which leaves the last two slots on a
            /// third line.
            /// </summary>
            public override string ToString()
            {
                if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                var sb = new StringBuilder();
                sb.AppendLine("StreamID: 0x" + StreamId.ToString("X"));
                sb.AppendLine("StreamDA: 0x" + StreamDa.ToString("X"));
                sb.AppendLine("TalkerAddress: 0x" + TalkerNodeId.ToString("X"));
                sb.AppendLine("AudioVideoFormat: 0x" + AudioVideoFormat.ToString("X"));
                sb.AppendLine("MediaClockDomainID: 0x" + MediaClockDomainId.ToString("X"));
                sb.AppendLine("Name: " + Name);
                sb.AppendLine("Slots: " + SlotMap.Length);
                for (int i = 0; i < SlotMap.Length; i++)
                {
                    sb.Append(" 0x" + SlotMap[i].ToString("X"));
                    if ((i + 1) % 64 == 0)
                        sb.AppendLine();
                }

                return sb.ToString();
            }

            /// <summary>
            /// Repeat calls return at once. base.Dispose runs before the flag is set.
            /// </summary>
            public override void Dispose()
            {
                if (_disposed) return;

                base.Dispose();
                _disposed = true;
            }

            /// <summary>
            /// Gives the buffer length for ToByteArray, computed from the current name and slot
            /// map. ToByteArray allocates the array once from this value and then writes the same
            /// _name and _slotMap into it. Example: name "Mic" with two slots gives 22 + (3×2 + 2 +
            /// 2) + (2×2 + 2) = 38 bytes.
            /// </summary>
            protected virtual int SizeOf()
            {
                var dataSize = 22;  // 2 - UINT64 + 1 - UINT16 + 3 - UINT8
                dataSize += (_name.Length * 2) + 2 + 2; // Add the actual bytes for the name (2 bytes per character - Unicode) plus the length byte
                dataSize += (_slotMap.Length * 2) + 2; // Add the actual bytes for the slotmap (2 bytes per slot) plus the length value

                return dataSize;
            }

            /// <summary>
            /// Packs the fields in a fixed order: stream id, stream DA, talker node id, format
            /// byte, clock domain byte, name, a two-byte slot count, then each slot. FromByteArray
            /// reads them back in exactly this order, so reordering either side breaks the round
            /// trip. Multi-byte values are passed with the trailing true flag and single bytes
            /// without it.
            /// </summary>
            protected virtual byte[] ToByteArray()
            {
                var array = new Byte[SizeOf()];
                int index = 0;

                ToByteArrayLibrary.ToByteArray(array, _streamId, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _streamDa, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _talkerNodeId, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _audioVideoFormat, ref index);
                ToByteArrayLibrary.ToByteArray(array, _mediaClockDomainId, ref index);
                ToByteArrayLibrary.ToByteArray(array, _name, ref index);

                // The count is cast to UInt16 to match the UInt16 that FromByteArray reads. Above
                // 65535 entries the cast wraps, so 65536 slots are counted as 0 while the loop
                // still writes all of them.
                UInt16 slotCount = (UInt16)_slotMap.Length;
                ToByteArrayLibrary.ToByteArray(array, slotCount, ref index, true);
                for (int i = 0; i < _slotMap.Length; i++)
                {
                    ToByteArrayLibrary.ToByteArray(array, _slotMap[i], ref index, true);
                }

                return array;
            }

            /// <summary>
            /// Restores the default of every field and clears IsConfigured. Set, Clear and
            /// FromByteArray call it to start from a known state.
            /// </summary>
            protected virtual void Initialize()
            {
                _isConfigured = false;
                _streamId = 0;
                _streamDa = 0;
                _talkerNodeId = 0;
                _audioVideoFormat = 0;
                _mediaClockDomainId = 0x80;
                _slotMap = new UInt16[0];
                _name = string.Empty;
            }

            /// <summary>
            /// Decodes a packed record into the fields. Null input, or any array shorter than 26
            /// bytes, resets to defaults instead of being parsed. Otherwise the fields are read in
            /// ToByteArray's order. If any read throws, the catch resets everything, so a partial
            /// decode never stays in the fields.
            /// </summary>
            protected override void FromByteArray(Byte[] array)
            {
                if (array == null || array.Length < 26)
                    Initialize();
                else
                {
                    try
                    {
                        _isConfigured = false; // reset in case there is an exception

                        var index = 0;
                        FromByteArrayLibrary.FromByteArray(array, ref _streamId, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _streamDa, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _talkerNodeId, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _audioVideoFormat, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _mediaClockDomainId, ref index);
                        FromByteArrayLibrary.FromByteArray(array, ref _name, ref index);

                        UInt16 slotCount = 0;
                        FromByteArrayLibrary.FromByteArray(array, ref slotCount, ref index, true);
                        // The slot array is sized from the decoded count, and the loop then reads
                        // exactly that many two-byte slots.
                        _slotMap = new UInt16[slotCount];
                        for (int i = 0; i < _slotMap.Length; i++)
                        {
                            FromByteArrayLibrary.FromByteArray(array, ref _slotMap[i], ref index, true);
                        }

                        // Set only after the last slot has been read, so the record counts as
                        // configured only when every field decoded.
                        _isConfigured = true;
                    }
                    catch
                    {
                        Initialize();
                    }
                }

                // These notifications run on every path, including a reset, so bound views also
                // refresh when the record falls back to defaults. Only these three property names
                // are announced.
                NotifyPropertyChanged("StreamId");
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("SlotMapSignalNames");
            }

            #endregion - METHODS -

            #region - PROPERTIES -

            public bool IsConfigured
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return _isConfigured;
                }
            }

            public UInt64 StreamId
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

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
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return _streamDa;
                }
            }

            public String StreamDaReadable
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return ConvertStreamDaToString(_streamDa);
                }
            }

            public UInt16 TalkerNodeId
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return _talkerNodeId;
                }
                // Writes the packed record back only when the value actually changes. Unlike Name
                // and SlotMap, it raises no property-changed notification.
                set
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    if (_talkerNodeId != value)
                    {
                        _talkerNodeId = value;
                        StreamSv.SetValue(this, ToByteArray());
                    }
                }
            }

            /// <summary>
            /// BitConverter returns bytes in the host's byte order, which is little-endian on
            /// common hardware, so reversing them puts the high byte first. Example: 0x1234 gives
            /// the bytes 34 12 on such a host, reversed to "12-34", and is shown as "12-34 (4660)".
            /// </summary>
            public String TalkerNodeIdReadable
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    // Note: Literally have to reverse the bytes to make it display correctly due to endianness
                    byte[] b = BitConverter.GetBytes(_talkerNodeId);
                    Array.Reverse(b);
                    return BitConverter.ToString(b) + " (" + _talkerNodeId + ")";
                }
            }

            public Byte AudioVideoFormat
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return _audioVideoFormat;
                }
            }

            public String AudioVideoFormatReadable
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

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
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return _mediaClockDomainId;
                }
            }

            public UInt16[] SlotMap
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return _slotMap;
                }
                // Null becomes an empty array. The comparison is by reference, so any new array
                // triggers a write even when its contents are equal. Editing the array returned by
                // the getter and assigning that same array back writes nothing. The array is
                // stored as given, not cloned as it is in Set.
                set
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    if (value == null)
                        value = new UInt16[0];

                    if (_slotMap != value)
                    {
                        _slotMap = value;
                        StreamSv.SetValue(this, ToByteArray());
                        NotifyPropertyChanged("SlotMap");
                    }
                }
            }

            /// <summary>
            /// Returns an array containing the names of the stream signals which should be usable for binding.
            /// </summary>
            public String[] SlotMapSignalNames
            {
                // Empty until the record is configured. Otherwise it returns one name per slot,
                // built from the talker node id, the stream id and the slot's index.
                get
                {
                    if (_slotMap == null || !_isConfigured)
                        return new String[0];

                    var result = new string[_slotMap.Length];

                    for (UInt16 i = 0; _slotMap != null && i < _slotMap.Length; i++)
                    {
                        string signalName = EthernetAVUtilities.GetSignalName(_talkerNodeId, _streamId, i);
                        result[i] = signalName;
                    }

                    return result;
                }
            }

            public String Name
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                    return _name;
                }
                // Null is stored as an empty string. Strings compare by value, so setting the same
                // text does nothing; any other text repacks the record and raises the Name
                // notification.
                set
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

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
        }

        /// <summary>
        /// Versioned listener layout. It keeps every field of the base class and adds a two-byte
        /// version number in front of the packed record; the decoder expects that prefix.
        /// </summary>
        private class AvbListenerStream1 : AvbListenerStream0
        {
            /// <summary>
            /// Written as the first two bytes by ToByteArray.
            /// </summary>
            private const ushort _versionNumber = 0x0001;

            #region - DISPOSABLE METHODS/PROPERTIES -

            /// <summary>
            /// Separate from the base class's flag; Dispose below sets both.
            /// </summary>
            private bool _disposed;

            #endregion - DISPOSABLE METHODS/PROPERTIES -

            #region - CONSTRUCTORS -

            public AvbListenerStream1(
                StateVariable stream,
                StateVariable streamState)
                : base(stream, streamState)
            { }

            #endregion - CONSTRUCTORS -

            #region - METHODS -

            /// <summary>
            /// Two bytes more than the unversioned size, to hold the version prefix. Name "Mic"
            /// with two slots gives 24 + 10 + 6 = 40 bytes.
            /// </summary>
            protected override int SizeOf()
            {
                var dataSize = 24;  // version(2) + 2 - UINT64 + 1 - UINT16 + 3 - UINT8
                dataSize += (_name.Length * 2) + 2 + 2; // Add the actual bytes for the name (2 bytes per character - Unicode) plus the length byte
                dataSize += (_slotMap.Length * 2) + 2; // Add the actual bytes for the slotmap (2 bytes per slot) plus the length value

                return dataSize;
            }

            /// <summary>
            /// Writes the version first, then the same fields in the same order as the base layout,
            /// so the base field order and this one must change together.
            /// </summary>
            protected override byte[] ToByteArray()
            {
                var array = new Byte[SizeOf()];
                int index = 0;

                ToByteArrayLibrary.ToByteArray(array, _versionNumber, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _streamId, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _streamDa, ref index, true);
                ToByteArrayLibrary.ToByteArray(array, _talkerNodeId, ref index, true);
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
            /// Restores the same defaults as the base implementation, so both layouts reset to
            /// identical field values.
            /// </summary>
            protected override void Initialize()
            {
                _isConfigured = false;
                _streamId = 0;
                _streamDa = 0;
                _talkerNodeId = 0;
                _audioVideoFormat = 0;
                _mediaClockDomainId = 0x80;
                _slotMap = new UInt16[0];
                _name = string.Empty;
            }

            /// <summary>
            /// The minimum accepted length is 28, two more than the unversioned check, to allow for
            /// the version prefix. Shorter or null input resets the fields.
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

                        // The version is read into a local only to move the index past the prefix;
                        // its value does not change how the rest is decoded.
                        UInt16 versionNumber = 0;
                        FromByteArrayLibrary.FromByteArray(array, ref versionNumber, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _streamId, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _streamDa, ref index, true);
                        FromByteArrayLibrary.FromByteArray(array, ref _talkerNodeId, ref index, true);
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
            /// Checks this class's own flag first, then formats through properties that check the
            /// base flag as well. The output matches the base ToString.
            /// </summary>
            public override string ToString()
            {
                if (_disposed) throw new System.ObjectDisposedException("AvbListenerStream");

                var sb = new StringBuilder();
                sb.AppendLine("StreamID: 0x" + StreamId.ToString("X"));
                sb.AppendLine("StreamDA: 0x" + StreamDa.ToString("X"));
                sb.AppendLine("TalkerAddress: 0x" + TalkerNodeId.ToString("X"));
                sb.AppendLine("AudioVideoFormat: 0x" + AudioVideoFormat.ToString("X"));
                sb.AppendLine("MediaClockDomainID: 0x" + MediaClockDomainId.ToString("X"));
                sb.AppendLine("Name: " + Name);
                sb.AppendLine("Slots: " + SlotMap.Length);
                for (int i = 0; i < SlotMap.Length; i++)
                {
                    sb.Append(" 0x" + SlotMap[i].ToString("X"));
                    if ((i + 1) % 64 == 0)
                        sb.AppendLine();
                }

                return sb.ToString();
            }

            /// <summary>
            /// Calls the base Dispose, which disposes the shared parts and sets the base flag, then
            /// sets this class's own flag.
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
        /// Interprets the raw value of the listener state StateVariable for display.
        /// </summary>
        private class ListenerStreamState : AvbStreamStateBase
        {
            #region - DISPOSABLE METHODS/PROPERTIES -

            private bool _disposed;

            #endregion - DISPOSABLE METHODS/PROPERTIES -

            #region - METHODS -

            public ListenerStreamState(StateVariable streamState) : base(streamState) { }

            /// <summary>
            /// 0 and 2 map to GOOD, 1 maps to WARNING and 3 maps to BAD. Any other value keeps the
            /// BAD preset, so 0x07 also reads as BAD.
            /// </summary>
            public override AvbConstants.StreamState Visible
            {
                get
                {
                    if (_disposed) throw new System.ObjectDisposedException("AvbListenerStreamState");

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
