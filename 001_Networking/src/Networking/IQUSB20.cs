/*
 * Implements an IQNet transport over USB HID devices. Devices that pass a vendor, product and
 * version filter are opened and sent a guaranteed disco. Each device that answers becomes a
 * NodeInfo, stored in two tables: one keyed by node address and one by device path. Device
 * callbacks parse incoming bytes into frames, update that node state and pass the frames up
 * through InboundPut. Outbound frames go through OutboundPut into the base queue, and a single
 * write thread drains it, copying broadcasts to every device. The same thread wakes at least every
 * keepalive period to close silent or flagged devices and to queue keepalives. Start must run
 * before any device traffic and Stop tears everything down; code that locks both tables takes the
 * address table first.
 */
namespace TELTANEX.VALRIBEX.Networking {
    using TELTANEX.VALRIBEX.TeltaNexEventLog;
    using HIDClient;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// Protocol for USB HID nodes. Per-device state is held in NodeInfo objects that appear in both
    /// node tables at once. Devices that have been opened but have not yet answered are tracked
    /// only by their path, in the pending list. Three threads touch this state: the HID client's
    /// callbacks, the write thread and outside callers. Each shared collection is therefore guarded
    /// by its own SyncRoot.
    /// </summary>
    internal class IQUSB20 : Protocol {
        /// <summary>
        /// Backing delegate for the ConnectionActive event. It is replaced only through the
        /// lock-free add and remove accessors below.
        /// </summary>
        private ConnectionActiveHandler m_fnConnectionActive;
        private ConnectionInactiveHandler m_fnConnectionInactive;
        private NodeAddressChangedHandler m_fnNodeAddressChanged;
        private DuplicateConnectionDetectedHandler m_fnDuplicateConnectionDetected;
        /// <summary>
        /// Created in Start and disposed and set to null in Stop; handlers treat null as "stopped".
        /// </summary>
        private CHIDClient m_oHIDClient;
        /// <summary>
        /// Node address to NodeInfo. Every entry also sits in m_htNodeByDevicePath under its device
        /// path, and AddNode and DeleteNode keep the two tables in step.
        /// </summary>
        private Hashtable m_htNodeByNodeAddr;
        private Hashtable m_htNodeByDevicePath;
        /// <summary>
        /// Device paths that were opened and sent a disco but have no NodeInfo yet. AddNode removes
        /// a path when its disco reply arrives, and broadcast locate frames are also written to
        /// these paths.
        /// </summary>
        private ArrayList m_aPendingDevice;
        private int m_nConnectionNum;
        /// <summary>
        /// This node's own address, used as the source of keepalives and SETADDRESS frames and as
        /// the log node when no device node is known.
        /// </summary>
        private ushort m_nodeAddr;
        /// <summary>
        /// Application GUID; its first 16 bytes are copied into every outgoing disco payload.
        /// </summary>
        private GUID_BLOCK_TYPE m_appGuid;
        /// <summary>
        /// Statistics array indexed by COUNTER and exposed through the read-only l...Count
        /// properties.
        /// </summary>
        private long[] m_alCounter;
        /// <summary>
        /// When true, the write thread no longer closes nodes for being silent for 35 seconds.
        /// Explicit disconnect flags are still honoured.
        /// </summary>
        private bool m_bInfiniteTimeout;
        private Hashtable m_htParams;
        /// <summary>
        /// Set by OutboundPut so the write thread's wait ends as soon as a frame is queued.
        /// </summary>
        private AutoResetEvent m_eventFramesInQueue;
        /// <summary>
        /// Set whenever a node's bDisconnectDevice flag is raised, so the write thread runs its
        /// sweep without waiting out the full period.
        /// </summary>
        private AutoResetEvent m_eventDisconnectDevice;
        private Thread m_fnWriteThread;
        private ArrayList m_aVendorProductVersion;
        /// <summary>
        /// Raised by Stop; DeviceListChangedHandler checks it under the same lock(this) and ignores
        /// device changes after teardown begins.
        /// </summary>
        private bool m_bStop;
        private const int WRITE_TIMEOUT_MS = 4000;
        private const int READ_TIMEOUT_MS = 4000;
        /// <summary>
        /// Used as the longest wait of the write thread, as the idle time before a keepalive is
        /// queued, and as the KeepAlivePeriod advertised in discos.
        /// </summary>
        private const int KEEPALIVE_PERIOD_MS = 10000;

        /// <summary>
        /// Index positions into m_alCounter. NUM_COUNTERS is the array length, not a counter.
        /// </summary>
        private enum COUNTER : int {
            RECEIVED_SUCCESS = 0,
            RECEIVED_VERSION_ERROR = 1,
            RECEIVED_INVALID_LENGTH = 2,
            SENT_SUCCESS = 3,
            SENT_TIMEOUT = 4,
            SENT_ERROR = 5,
            KEEPALIVE_TIMEOUT = 6,
            PENDING_DISCO = 7,
            DEVICE_FAILURE = 8,
            NUM_COUNTERS = 9
        }

        /// <summary>
        /// The appGuid array is stored by reference, not copied, and must hold at least 16 bytes
        /// for the Buffer.BlockCopy calls. Start must be called afterwards before any traffic
        /// flows.
        /// </summary>
        public IQUSB20(int nConnectionNum, ushort addr, byte[] appGuid) {
            m_nConnectionNum = nConnectionNum;
            m_nodeAddr = addr;
            m_appGuid = new GUID_BLOCK_TYPE();
            m_appGuid.Guid = appGuid;
            m_htNodeByNodeAddr = new Hashtable();
            m_htNodeByDevicePath = new Hashtable();
            m_aPendingDevice = new ArrayList();
            m_alCounter = new long[(int)IQUSB20.COUNTER.NUM_COUNTERS];

            int i = 0;
            while (i < (int)IQUSB20.COUNTER.NUM_COUNTERS) {
                m_alCounter[i++] = 0;
            }
            m_bInfiniteTimeout = false;
            m_eventFramesInQueue = new AutoResetEvent(false);
            m_eventDisconnectDevice = new AutoResetEvent(false);
            m_bStop = false;
        }

        /// <summary>
        /// Stores the filter list that DeviceListChangedHandler passes to GetDevicePathList. Any ID
        /// or version string that parses to zero is rewritten in place to an empty string; for
        /// example "0000" becomes "". The items belong to the caller and are changed directly.
        /// int.Parse throws on text that is not numeric. Call this before devices are enumerated.
        /// </summary>
        public void SetVendorProductVersion(ArrayList aVendorProductVersion) {
            m_aVendorProductVersion = aVendorProductVersion;
            for(int i = 0;i < m_aVendorProductVersion.Count;i++) {
                CHIDClient.CVendorProductVersion cVendorProductVersion = (CHIDClient.CVendorProductVersion)m_aVendorProductVersion[i];
                if(int.Parse(cVendorProductVersion.strVendorID) == 0) {
                    cVendorProductVersion.strVendorID = "";
                }

                if(int.Parse(cVendorProductVersion.strProductID) == 0) {
                    cVendorProductVersion.strProductID = "";
                }

                if(int.Parse(cVendorProductVersion.strVersionNumber) == 0) {
                    cVendorProductVersion.strVersionNumber = "";
                }
            }
        }
        /// <summary>
        /// Resets the stop flag so a stopped instance can be restarted, creates a new HID client,
        /// wires its six callbacks to this instance and starts the write thread. The return value
        /// is always true.
        /// </summary>
        public override unsafe bool Start(Hashtable startupParams) {

            m_bStop = false;

            m_htParams = startupParams;

            // Create the client that communicates with the device.
            m_oHIDClient = new CHIDClient();
            // Handlers are attached before any device is opened, so no device event is missed
            // between client creation and the first device-list change.
            m_oHIDClient.OnDeviceListChanged += new CHIDClient.DeviceListChangedHandler(this.DeviceListChangedHandler);
            m_oHIDClient.OnMsgRcvdFromDevice += new CHIDClient.MsgRcvdFromDeviceHandler(MsgRcvdFromDeviceHandler);
            m_oHIDClient.OnMsgRcvFromDeviceError += new CHIDClient.MsgRcvFromDeviceErrorHandler(MsgRcvFromDeviceErrorHandler);
            m_oHIDClient.OnMsgSendToDeviceError += new CHIDClient.MsgSendToDeviceErrorHandler(MsgSendToDeviceErrorHandler);
            m_oHIDClient.OnMsgSendToDeviceSuccess += new CHIDClient.MsgSendToDeviceSuccessHandler(MsgSendToDeviceSuccessHandler);
            m_oHIDClient.OnReplaceMessage += new CHIDClient.ReplaceMessageHandler(OnReplaceMessageHandler);
                  
            // Start write thread. 
            m_fnWriteThread = new Thread(new ThreadStart(WriteThread));
            m_fnWriteThread.Start();

            return true;
        }
        /// <summary>
        /// Runs under lock(this), the same lock DeviceListChangedHandler holds, so no device can be
        /// opened during teardown. The write thread is stopped first so nothing writes to a device
        /// that is being closed. Connected devices are then force-closed and both tables cleared.
        /// ConnectionInactive is raised only after the table locks are released. Last, pending
        /// devices are closed and the client is disposed.
        /// </summary>
        public override bool Stop() {
            lock(this) {
                m_bStop = true;
                if(m_fnWriteThread.IsAlive) {
                    m_fnWriteThread.Interrupt();
                    m_fnWriteThread.Join();
                }

                // Addresses are collected here so the ConnectionInactive handlers run outside the
                // table locks.
                List <ushort> disconnectNodeList = new List<ushort>();

                lock(m_htNodeByNodeAddr.SyncRoot) {
                    foreach(DictionaryEntry de in m_htNodeByNodeAddr) {
                        NodeInfo oNodeInfo = (NodeInfo)de.Value;
                        if(oNodeInfo.bConnected) {
                            m_oHIDClient.CloseDevice(oNodeInfo.strDevicePath.ToString(), WRITE_TIMEOUT_MS, (byte)CHIDClient.CloseType.CHID_CLT_FORCE);
                            // Addresses are recorded only when a handler is attached, so the later
                            // loop invokes the delegate only after seeing it non-null.
                            if(m_fnConnectionInactive != null)
                                disconnectNodeList.Add(oNodeInfo.nodeAddr);
                        }
                    }
                    // The path table is cleared under its own lock, nested inside the
                    // address-table lock, so the two tables are emptied together.
                    lock(m_htNodeByDevicePath.SyncRoot) {
                        m_htNodeByNodeAddr.Clear();
                        m_htNodeByDevicePath.Clear();
                    }
                }

                foreach(ushort disconnected in disconnectNodeList)
                    m_fnConnectionInactive(this, disconnected);

                // Pending devices have no NodeInfo and were never reported active, so they are
                // closed by path with no inactive event.
                lock(m_aPendingDevice.SyncRoot) {
                    for(int i = 0;i < m_aPendingDevice.Count;i++) {
                        m_oHIDClient.CloseDevice(m_aPendingDevice[i].ToString(), WRITE_TIMEOUT_MS, (byte)CHIDClient.CloseType.CHID_CLT_FORCE);
                    }
                    m_aPendingDevice.Clear();
                }

                m_oHIDClient.Dispose();
                m_oHIDClient = null;
            }
            return true;
        }

        /// <summary>
        /// Counter properties read the m_alCounter slots directly, without a lock, as last written
        /// by the callback and write threads.
        /// </summary>
        public long lReceivedSuccessCount {
            get {
                return m_alCounter[(int)COUNTER.RECEIVED_SUCCESS];
            }
        }
        public long lReceivedVersionErrorCount {
            get {
                return m_alCounter[(int)COUNTER.RECEIVED_VERSION_ERROR];
            }
        }
        public long lReceivedInvalidLengthCount {
            get {
                return m_alCounter[(int)COUNTER.RECEIVED_INVALID_LENGTH];
            }
        }
        public long lSentSuccessCount {
            get {
                return m_alCounter[(int)COUNTER.SENT_SUCCESS];
            }
        }
        public long lSentTimeoutCount {
            get {
                return m_alCounter[(int)COUNTER.SENT_TIMEOUT];
            }
        }
        public long lSentErrorCount {
            get {
                return m_alCounter[(int)COUNTER.SENT_ERROR];
            }
        }
        public long lKeepAliveTimeoutCount {
            get {
                return m_alCounter[(int)COUNTER.KEEPALIVE_TIMEOUT];
            }
        }
        public long lPendingDiscoCount {
            get {
                return m_alCounter[(int)COUNTER.PENDING_DISCO];
            }
        }
        public long lDeviceFailureCount {
            get {
                return m_alCounter[(int)COUNTER.DEVICE_FAILURE];
            }
        }

        /// <summary>
        /// Ignores the address and always returns a new default USBNetInfo.
        /// </summary>
        public override INetInfo GetNetInfo(ushort nodeAddr) {
            return new USBNetInfo();
        }

        public override NETWORK_ID GetNetworkType() {
            return NETWORK_ID.USB;
        }

        /// <summary>
        /// A known node reports the MaxMessageSize from its latest disco. An unknown address gets
        /// 65000, the same value a new NodeInfo starts with.
        /// </summary>
        public override uint GetMaxPayload(ushort nodeAddress) {
            uint payload;

            lock(m_htNodeByNodeAddr.SyncRoot) {
                NodeInfo node = (NodeInfo)m_htNodeByNodeAddr[nodeAddress];

                if(node == null) {
                    payload = 65000;
                }
                else {
                    payload = node.maxMessageSize;
                }
            }

            return payload;
        }

        /*
         * Returns null if it could not find the node and GUID_BLOCK_TYPE if it found the node.*/
        public override GUID_BLOCK_TYPE GetGuidForNode(ushort nodeAddress) {
            NodeInfo node;
            GUID_BLOCK_TYPE block;

            // Returns null both for an unknown address and for a node that has no disco message.
            lock(m_htNodeByNodeAddr.SyncRoot) {
                node = (NodeInfo)m_htNodeByNodeAddr[nodeAddress];

                if(node == null) {
                    block = null;
                }
                else {
                    if(node.discoMsg != null) {
                        block = ((M_IQINFO_DISCO)node.discoMsg).Guid;
                    }
                    else {
                        block = null;
                    }
                }
            }
            return block;
        }

        /// <summary>
        /// true stops the write thread from timing out silent devices; disconnect flags set by the
        /// error handlers still close them.
        /// </summary>
        public override void SetDeviceNoOffline(bool enabled) {
            m_bInfiniteTimeout = enabled;
        }

        /// <summary>
        /// Lock-free subscription: read the current delegate, build the combined one, and publish
        /// it with CompareExchange only if no other thread changed the field in between; otherwise
        /// retry. Delegates are immutable, so code invoking the field always sees a complete list.
        /// </summary>
        public event ConnectionActiveHandler ConnectionActive {
            add {
                ConnectionActiveHandler oldvalue;
                ConnectionActiveHandler newvalue;
                do {
                    oldvalue = m_fnConnectionActive;
                    newvalue = (ConnectionActiveHandler) System.Delegate.Combine(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnConnectionActive, newvalue, oldvalue) != oldvalue);
            }
            remove {
                ConnectionActiveHandler oldvalue;
                ConnectionActiveHandler newvalue;
                do {
                    oldvalue = m_fnConnectionActive;
                    newvalue = (ConnectionActiveHandler) System.Delegate.Remove(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnConnectionActive, newvalue, oldvalue) != oldvalue);
            }
        }
        /// <summary>
        /// Same compare-and-swap pattern as ConnectionActive. This delegate is invoked from Stop,
        /// the device-list handler, the write thread and the send-error path.
        /// </summary>
        public event ConnectionInactiveHandler ConnectionInactive {
            add {
                ConnectionInactiveHandler oldvalue;
                ConnectionInactiveHandler newvalue;
                do {
                    oldvalue = m_fnConnectionInactive;
                    newvalue = (ConnectionInactiveHandler) System.Delegate.Combine(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnConnectionInactive, newvalue, oldvalue) != oldvalue);
            }
            remove {
                ConnectionInactiveHandler oldvalue;
                ConnectionInactiveHandler newvalue;
                do {
                    oldvalue = m_fnConnectionInactive;
                    newvalue = (ConnectionInactiveHandler) System.Delegate.Remove(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnConnectionInactive, newvalue, oldvalue) != oldvalue);
            }
        }
        /// <summary>
        /// Same compare-and-swap pattern; raised only by CheckForChangedAddress.
        /// </summary>
        public event NodeAddressChangedHandler NodeAddressChanged {
            add {
                NodeAddressChangedHandler oldvalue;
                NodeAddressChangedHandler newvalue;
                do {
                    oldvalue = m_fnNodeAddressChanged;
                    newvalue = (NodeAddressChangedHandler) System.Delegate.Combine(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnNodeAddressChanged, newvalue, oldvalue) != oldvalue);
            }
            remove {
                NodeAddressChangedHandler oldvalue;
                NodeAddressChangedHandler newvalue;
                do {
                    oldvalue = m_fnNodeAddressChanged;
                    newvalue = (NodeAddressChangedHandler) System.Delegate.Remove(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnNodeAddressChanged, newvalue, oldvalue) != oldvalue);
            }
        }
        /// <summary>
        /// Same compare-and-swap pattern. Raised when a disco comes from a device whose source
        /// address is already held by another device.
        /// </summary>
        public override event Protocol.DuplicateConnectionDetectedHandler DuplicateConnectionDetected {
            add {
                Protocol.DuplicateConnectionDetectedHandler oldvalue;
                Protocol.DuplicateConnectionDetectedHandler newvalue;
                do {
                    oldvalue = m_fnDuplicateConnectionDetected;
                    newvalue = (Protocol.DuplicateConnectionDetectedHandler)System.Delegate.Combine(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnDuplicateConnectionDetected, newvalue, oldvalue) != oldvalue);
            }
            remove {
                Protocol.DuplicateConnectionDetectedHandler oldvalue;
                Protocol.DuplicateConnectionDetectedHandler newvalue;
                do {
                    oldvalue = m_fnDuplicateConnectionDetected;
                    newvalue = (Protocol.DuplicateConnectionDetectedHandler)System.Delegate.Remove(oldvalue, value);
                } while(Interlocked.CompareExchange(ref m_fnDuplicateConnectionDetected, newvalue, oldvalue) != oldvalue);
            }
        }


        //////////////////////////////////////////////
        // Receive Handlers
        //////////////////////////////////////////////

        private unsafe void DeviceListChangedHandler() {
            // Serialised with Stop through lock(this), and returns at once once the client is gone
            // or stopping.
            lock(this) {
                if(m_oHIDClient == null || m_bStop)
                    return;

                // Holds every device path that passes the vendor, product and version filter.
                // Known devices that are still connected are skipped further down.
                ArrayList aPathList = new ArrayList();
                m_oHIDClient.GetDevicePathList(aPathList, m_aVendorProductVersion);

                for(int i = 0;i < aPathList.Count;i++) {
                    string strVendorID = m_oHIDClient.GetVendorID(aPathList[i].ToString());
                    string strProductID = m_oHIDClient.GetProductID(aPathList[i].ToString());
                    string strVersion = m_oHIDClient.GetVersionNumber(aPathList[i].ToString());
                    NodeInfo ni = null;
                    // Both locks are taken in the usual order even for a single lookup, so this
                    // cannot deadlock against code holding the address lock and waiting for the
                    // path lock.
                    lock(m_htNodeByNodeAddr.SyncRoot) {
                        lock(m_htNodeByDevicePath.SyncRoot) {
                            ni = (NodeInfo)m_htNodeByDevicePath[aPathList[i].ToString()];
                        }
                    }
                    // Only devices with no NodeInfo, or whose NodeInfo is marked closed, are
                    // opened. Connected devices are left alone on repeated list changes.
                    if(ni == null || !ni.bConnected) {
                        int nStatus = m_oHIDClient.OpenDevice(aPathList[i].ToString(), WRITE_TIMEOUT_MS);
                        if(nStatus == (int)CHIDClient.CHIDError.CHID_E_SUCCESS) {
                            if(ni != null) {
                                // A known node is marked connected before the disco is sent; if
                                // the send fails it is marked closed again and removed.
                                ni.bConnected = true;
                            }

                            // The device's address is not known yet, so the disco goes to the
                            // broadcast address. The guaranteed flag makes the ternary below
                            // always pick MessageType.GUARANTEED for this send.
                            IQFRAME oFrame = MakeKeepAlive((ushort)IQNet.IQNET_BROADCAST_NODE_ADDRESS);
                            oFrame.Header.Flags |= (ushort)FLAGS.IQMSGFLAG_GUARANTEED;
                            byte[] pbMessage = MakeBufferFromFrame(oFrame);

                            // The buffer is pinned only for the synchronous send; unlike the write
                            // thread, this path uses SendMessageToDevice rather than the async
                            // variant.
                            fixed(byte* pbMessageBytes = pbMessage) {
                                nStatus = m_oHIDClient.SendMessageToDevice(aPathList[i].ToString(), pbMessageBytes,
                                                                        pbMessage.Length,
                                                                        WRITE_TIMEOUT_MS,
                                                                        ((oFrame.Header.Flags & (ushort)FLAGS.IQMSGFLAG_GUARANTEED) == (ushort)FLAGS.IQMSGFLAG_GUARANTEED)
                                                                            ? (byte)CHIDClient.MessageType.GUARANTEED
                                                                            : (byte)CHIDClient.MessageType.NOTGUARANTEED);
                                if(nStatus == (int)CHIDClient.CHIDError.CHID_E_SUCCESS) {
                                    m_alCounter[(int)COUNTER.SENT_SUCCESS]++;
                                    // PENDING_DISCO counts every disco sent on open, including
                                    // reopened known nodes, not only devices added to the pending
                                    // list.
                                    m_alCounter[(int)COUNTER.PENDING_DISCO]++;
                                    // Only devices without a NodeInfo become pending; AddNode
                                    // takes the path out again when the device's disco reply
                                    // arrives.
                                    if(ni == null) {
                                        lock(m_aPendingDevice.SyncRoot) {
                                            m_aPendingDevice.Add(aPathList[i].ToString());
                                        }
                                    }
                                }
                                else {
                                    // The keepalive failed, so close the device
                                    m_alCounter[(int)COUNTER.SENT_ERROR]++;
                                    // Log text has the form
                                    // "(vnd=<vendor>,prd=<product>)=<status>[<where>]", the same
                                    // shape the other handlers use.
                                    string strOBV = "(vnd=" + strVendorID + ",prd=" + strProductID + ")=" + nStatus.ToString() + "[DeviceListChangedHandler.m_oHIDClient.SendMessageToDevice]";
                                    RenriRa.Log(m_nodeAddr, logType.USB, logCategory.Connect, logPriority.MAJOR,
                                            DateTime.Now, "USB.SendMessageToDevice", strOBV);
 
                                    m_oHIDClient.CloseDevice(aPathList[i].ToString(), WRITE_TIMEOUT_MS, (byte)CHIDClient.CloseType.CHID_CLT_FORCE);
                                    if(ni != null) {
                                        ni.bConnected = false;
                                        DeleteNode(ni);
                                    }
                                }
                            }
                        }
                        else if(nStatus == (int)CHIDClient.CHIDError.CHID_E_INVALID_VENDOR_IDENTIFICATION) {
                            lock(m_aPendingDevice.SyncRoot) {
                                for(int j = 0;j < m_aPendingDevice.Count;j++) {
                                    if(m_aPendingDevice[j].ToString() == aPathList[i].ToString()) {
                                        m_aPendingDevice.RemoveAt(j--);
                                    }
                                }
                            }

                            m_oHIDClient.CloseDevice(aPathList[i].ToString(), WRITE_TIMEOUT_MS, (byte)CHIDClient.CloseType.CHID_CLT_FORCE);
                            if(ni != null) {
                                ni.bConnected = false;
                                // ConnectionInactive is raised only when ConnectionActive was
                                // raised earlier for this node, which keeps the two events paired.
                                if(ni.bDeviceActive) {
                                    ni.bDeviceActive = false;
                                    m_fnConnectionInactive(this, ni.nodeAddr);
                                }
                                DeleteNode(ni);
                            }
                        }
                        else {
                            // Any other open failure is only logged. The device stays unknown and
                            // is tried again on the next device-list change.
                            string strOBV = "(vnd=" + strVendorID + ",prd=" + strProductID + ")=" + nStatus.ToString() + "[DeviceListChangedHandler.m_oHIDClient.OpenDevice]";
                            RenriRa.Log(m_nodeAddr, logType.USB, logCategory.Connect, logPriority.MAJOR,
                                DateTime.Now, "USB.OpenDevice", strOBV);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds a disco frame from this node to NodeAddr, hop count 5. Its payload is the disco
        /// data, with the destination as Node, cost 10, a 1048576-byte maximum message size, this
        /// application's GUID, the USB network ID and the keepalive period. A USBNetInfo with flags
        /// 0 and handle 0 follows it. The frame is not guaranteed unless the caller sets the flag.
        /// </summary>
        IQFRAME MakeKeepAlive(ushort NodeAddr) {
            IQFRAME keepalivepacket = new IQFRAME();
            keepalivepacket.Header.Src = new IQNetAddress(m_nodeAddr, 0);
            keepalivepacket.Header.Dest = new IQNetAddress(NodeAddr, 0);
            keepalivepacket.Header.Method = (ushort)METHODS.IQMETHOD_DISCO;
            keepalivepacket.Header.HopCount = 5;
            // The header is stamped through IQMessaging before the payload is attached.
            IQMessaging.ApplySessionNoToFrameHeader(keepalivepacket.Header);
            M_IQDATA_DISCO disco_info = new M_IQDATA_DISCO();
            disco_info.Node = NodeAddr;
            disco_info.Cost = 10;
            disco_info.MaxMessageSize = 1048576;
            // Copies exactly 16 bytes, so both m_appGuid.Guid and the disco's GUID buffer must
            // hold at least 16.
            Buffer.BlockCopy(m_appGuid.Guid, 0, disco_info.Guid.Guid, 0, 16);
            disco_info.NetworkID = (byte)NETWORK_ID.USB;
            disco_info.KeepAlivePeriod = KEEPALIVE_PERIOD_MS;
            // Twiddle is applied after all fields are set and before ToByteArray, so the
            // serialised bytes carry the converted field values.
            disco_info.Twiddle();
            keepalivepacket.Payload = disco_info.ToByteArray();
            USBNetInfo ni = new USBNetInfo((byte)0, (ulong)0);
            ni.Twiddle();
            byte[] abyNetInfo = ni.ToByteArray();
            // The net info follows the disco data. For an N-byte disco and an M-byte net info the
            // buffer is N+M bytes, with the net info starting at offset N.
            byte[] pKaBuffer = new byte[keepalivepacket.Payload.Length + abyNetInfo.Length];
            keepalivepacket.Payload.CopyTo(pKaBuffer, 0);
            abyNetInfo.CopyTo(pKaBuffer, keepalivepacket.Payload.Length);
            keepalivepacket.Payload = pKaBuffer;
            return keepalivepacket;
        }

        /// <summary>
        /// Parses one raw message into a frame, or returns null and bumps a counter. The first two
        /// bytes hold version and header length, and the header length includes those two bytes.
        /// The payload length is TotalPacketLength minus the header length. Example: header length
        /// 20 and total 50 give 18 more header bytes from offset 2 and 30 payload bytes from offset
        /// 20, so nCount must be at least 50. Bytes beyond the total are ignored.
        /// </summary>
        unsafe IQFRAME MakeFrameFromBytes(byte* pbMessage, int nCount) {
            if(nCount < 2) {
                m_alCounter[(int)IQUSB20.COUNTER.RECEIVED_INVALID_LENGTH]++;
                return null;
            }

            byte[] header = new byte[2];
            int i, j;

            for(i = 0;i < 2;i++) {
                header[i] = pbMessage[i];
            }

            // A header length below 2 makes headerlen negative and is rejected just below.
            int headerlen = header[(int)IQNetHeader.BYTEFIELDS.HEADER_LENGTH] - 2;

            if(headerlen < 0 || nCount < (2 + headerlen)) {
                m_alCounter[(int)IQUSB20.COUNTER.RECEIVED_INVALID_LENGTH]++;
                return null;
            }

            byte[] headerfull = new byte[headerlen];

            for(i = 2, j = 0;j < headerlen;j++, i++) {
                headerfull[j] = pbMessage[i];
            }

            IQFRAME Frame = new IQFRAME();
            Frame.Header = new IQNetHeader(header[(int)IQNetHeader.BYTEFIELDS.VERSION],
                                            header[(int)IQNetHeader.BYTEFIELDS.HEADER_LENGTH],
                                            headerfull);

            // Frames with any other version are dropped and counted, not passed up.
            if(Frame.Header.Version != IQTCP.IQNET_CURRENT_VERSION) {
                m_alCounter[(int)IQUSB20.COUNTER.RECEIVED_VERSION_ERROR]++;
                return null;
            }

            int iPayloadLength = (int) Frame.Header.TotalPacketLength - header[(int)IQNetHeader.BYTEFIELDS.HEADER_LENGTH];

            // A buffer shorter than the declared total length is rejected; a zero or negative
            // payload length leaves Payload unassigned.
            if(nCount < (2 + headerlen + iPayloadLength)) {
                m_alCounter[(int)IQUSB20.COUNTER.RECEIVED_INVALID_LENGTH]++;
                return null;
            }

            if(iPayloadLength > 0) {
                Frame.Payload = new byte[iPayloadLength];

                for(i = 2 + headerlen, j = 0;j < iPayloadLength;j++, i++) {
                    Frame.Payload[j] = pbMessage[i];
                }
            }

            return Frame;
        }
        /// <summary>
        /// Entry point for every message a device sends. The bytes are parsed and the sending node
        /// is looked up by device path. Disco and keepalive frames register or refresh nodes;
        /// address requests and instance locates are passed on to other devices. Any frame that
        /// gets through ends in InboundPut. Exceptions other than thread interrupt or abort are
        /// logged and the frame is dropped, including a null frame from a parse failure.
        /// </summary>
        private unsafe void MsgRcvdFromDeviceHandler(string strDevicePath, byte* pbMessage, int nCount) {
            NodeInfo ni = null;
            try {
                IQFRAME Frame = MakeFrameFromBytes(pbMessage, nCount);
                lock(m_htNodeByNodeAddr.SyncRoot) {
                    lock(m_htNodeByDevicePath.SyncRoot) {
                        ni = (NodeInfo)m_htNodeByDevicePath[strDevicePath];
                    }
                }
                if(Frame.Header.Method == (ushort)METHODS.IQMETHOD_DISCO ||
                    Frame.Header.Method == (ushort)METHODS.IQMETHOD_KEEPALIVE) {
                    // Event-flagged discos are turned into information frames before they go up.
                    if((Frame.Header.Flags & (ushort)FLAGS.IQMSGFLAG_EVENT) == (ushort)FLAGS.IQMSGFLAG_EVENT) {
                        Frame.Header.Flags |= (ushort)FLAGS.IQMSGFLAG_INFORMATION;
                        Frame.Header.Flags &= (ushort)~((ushort)FLAGS.IQMSGFLAG_EVENT);
                    }
                    // A disco from source address 0 comes from a device that has no address yet.
                    // It is passed up at once, with no node registration, no lastReceived refresh
                    // and no conflict handling.
                    if(Frame.Header.Src.node == (ushort)0) {
                        InboundPut(Frame);
                        m_alCounter[(int)IQUSB20.COUNTER.RECEIVED_SUCCESS]++;
                        return;
                    }
                    M_IQINFO_DISCO oDiscoMsg = new M_IQINFO_DISCO();
                    byte[] pbPayload = new byte[oDiscoMsg.SizeOf()];
                    // Only the first SizeOf bytes are parsed, so any net info appended after the
                    // disco data is ignored. A shorter payload throws and lands in the outer
                    // catch.
                    Buffer.BlockCopy(Frame.Payload, 0, pbPayload, 0, oDiscoMsg.SizeOf());
                    oDiscoMsg.FromByteArray(pbPayload);
                    oDiscoMsg.Twiddle();
                    // Test node against nodelist
                    if(ni == null && AddNode(Frame.Header, oDiscoMsg, strDevicePath)) {
                        lock(m_htNodeByNodeAddr.SyncRoot) {
                            lock(m_htNodeByDevicePath.SyncRoot) {
                                ni = (NodeInfo)m_htNodeByDevicePath[strDevicePath];
                                ni.bConnected = true;
                            }
                        }
                    }

                    // check for downhill address conflict if disco
                    if(ni == null) {
                        try {
                            if(m_fnDuplicateConnectionDetected != null) {
                                m_fnDuplicateConnectionDetected(Frame.Header.Src.node);
                            }
                        }
                        catch(Exception ex) {
                            RenriRa.Log(Frame.Header.Src.node, logType.USB, logCategory.Debug, logPriority.MAJOR,
                                DateTime.Now, "DuplicateConnectionDetected", ex.ToString());
                        }

                        ResolveNodeAddressConflict(Frame, oDiscoMsg, strDevicePath);
                    }
                    else {
                        // A known device may advertise a different Node than its table key;
                        // CheckForChangedAddress moves the node to the new address before it is
                        // activated.
                        CheckForChangedAddress(oDiscoMsg, (IQNetHeader)Frame.Header, Frame);

                        ni.maxMessageSize = oDiscoMsg.MaxMessageSize;
                        // ConnectionActive fires only on the first disco after the node is
                        // registered; later keepalives refresh only the size and the receive time.
                        // Cost 10 matches the cost advertised in outgoing discos.
                        if(!ni.bDeviceActive) {
                            ni.bDeviceActive = true;
                            Router oRouter = Router.GlobalNetwork;
                            oRouter.Sessions.SetDiscoInfo(Frame.Header.Src.node, Frame, GetNetInfo(Frame.Header.Src.node), this);
                            m_fnConnectionActive(this, ni.nodeAddr, 10, oDiscoMsg.Guid.Guid);
                        }
                    }
                }
                else if(Frame.Header.Method == (ushort)METHODS.IQMETHOD_REQUESTADDRESS ||
                        Frame.Header.Method == (ushort)METHODS.IQMETHOD_LOCATE_INSTANCE) {
                    // An address request from an unknown device, or any instance locate, is queued
                    // as a copy through OutboundPut. That lets OutboundPut check the address in
                    // use and lets the write thread fan it out.
                    if(ni == null || Frame.Header.Method == (ushort)METHODS.IQMETHOD_LOCATE_INSTANCE) {
                        IQFRAME oNewFrame = new IQFRAME(Frame);
                        OutboundPut(oNewFrame);
                    }
                    // Create a new frame and send out the new device
                    else {
                        lock(m_htNodeByNodeAddr.SyncRoot) {
                            lock(m_htNodeByDevicePath.SyncRoot) {
                                // Iterates over a snapshot copy because WriteFrameToDevice can
                                // delete a node on a send failure. The Monitor locks are
                                // re-entrant, so DeleteNode can take them again on this thread.
                                foreach(DictionaryEntry de in new Hashtable(m_htNodeByDevicePath)) {
                                    NodeInfo nodeinfo = (NodeInfo)de.Value;
                                    if(nodeinfo != ni) {
                                        // Each device gets its own copy, so a payload rewrite for
                                        // one device does not leak into the next.
                                        IQFRAME oNewFrame = new IQFRAME(Frame);
                                        WriteFrameToDevice(oNewFrame, nodeinfo.nodeAddr);
                                    }
                                }
                            }
                        }
                    }
                }
                if(ni != null) {
                    // Any frame from a known device, not only a keepalive, restarts its 35-second
                    // silence timer in the write thread.
                    ni.lastReceived = DateTime.Now;
                    if(Frame.Header.Method == (ushort)METHODS.IQMETHOD_DISCONNECT) {
                        // A disconnect request is not handled here. The node is flagged and the
                        // write thread woken to close it and raise ConnectionInactive.
                        ni.bDisconnectDevice = true;
                        m_eventDisconnectDevice.Set();
                    }
                }

                InboundPut(Frame);
                m_alCounter[(int)COUNTER.RECEIVED_SUCCESS]++;
            }
            catch(ThreadInterruptedException ex) {
                throw ex;
            }
            catch(ThreadAbortException ex2) {
                throw ex2;
            }
            catch(Exception ex) {
                RenriRa.Log((ni != null ? ni.nodeAddr : m_nodeAddr), logType.USB, logCategory.Connect, logPriority.MAJOR,
                    DateTime.Now, "USB.MsgRcvdFromDeviceHandler", ex.Message);
            }
        }
        /// <summary>
        /// Picks the lowest address from 1 upward that is absent from the address table, for
        /// example 3 when 1, 2 and 4 are taken. It then sends the conflicting device a guaranteed
        /// SETADDRESS frame carrying that address and the device's own disco GUID as serial number.
        /// The method returns only when every address up to 65535 is taken. Errors are logged, not
        /// thrown.
        /// </summary>
        private void ResolveNodeAddressConflict(IQFRAME Frame, M_IQINFO_DISCO Msg, string strDevicePath) {
            // In IQNet a node (Sender) will never try to connect to a Node (Reciever) with the same address as itself unless they want
            // to resolve an address conflict
            // Since we have not servered this disco yet (as it lead to the creation of this function), we know that the sender must be
            // accomodated to ensure the check below is corret. 

            try {
                ushort nAvailableNodeAddr = 1;

                lock(m_htNodeByNodeAddr.SyncRoot) {
                    lock(m_htNodeByDevicePath.SyncRoot) {
                        // The loop stops at 65535, so the ContainsKey check after it is true only
                        // when that last address is taken as well.
                        for(nAvailableNodeAddr = 1;nAvailableNodeAddr < 65535;nAvailableNodeAddr++) {
                            if(!m_htNodeByNodeAddr.ContainsKey(nAvailableNodeAddr)) {
                                break;
                            }
                        }
                        // Already accommodated
                        if(m_htNodeByNodeAddr.ContainsKey(nAvailableNodeAddr)) {
                            return;
                        }
                    }
                }
                IQFRAME oFrame = new IQFRAME();
                oFrame.Header.Method = (ushort)METHODS.IQMETHOD_SETADDRESS;
                oFrame.Header.Src = new IQNetAddress((ushort)m_nodeAddr);
                oFrame.Header.Dest = new IQNetAddress((ushort)Frame.Header.Src.node);
                oFrame.Header.Flags = (ushort)FLAGS.IQMSGFLAG_GUARANTEED;
                M_IQDATA_SETADDRESS oMsg_SetAddress = new M_IQDATA_SETADDRESS();
                oMsg_SetAddress.Node = nAvailableNodeAddr;
                oMsg_SetAddress.NetworkID = (byte)NETWORK_ID.USB;
                oMsg_SetAddress.SerialNumber = Msg.Guid.Guid;
                // GetNetInfo ignores its argument, so this is always a default USBNetInfo.
                oMsg_SetAddress.NetInfo = GetNetInfo(nAvailableNodeAddr);
                oMsg_SetAddress.Twiddle();
                oFrame.Payload = oMsg_SetAddress.ToByteArray();
                byte[] pbMessage = MakeBufferFromFrame(oFrame);
                // bypassing the node list for the one send since we can't behave as a server would
                int nStatus = WriteRawBufferToDevicePath(oFrame, strDevicePath, pbMessage);
            }
            catch(Exception ex) {
                RenriRa.Log((Frame.Header.Src.node), logType.USB, logCategory.Debug, logPriority.MAJOR,
                    DateTime.Now, "ResolveNodeAddressConflict", ex.ToString());

            }
        }

        /// <summary>
        /// Receive errors only log, except that a removal or general failure on an active node
        /// flags it for disconnect. The device is then closed by the write thread, not on this
        /// callback thread. Inactive or unknown devices are only logged.
        /// </summary>
        private void MsgRcvFromDeviceErrorHandler(string strDevicePath, int nStatus) {
            NodeInfo ni = null;
            try {
                string strOBV = "(vnd=" + m_oHIDClient.GetVendorID(strDevicePath.ToString()) + ",prd=" + m_oHIDClient.GetProductID(strDevicePath.ToString()) + ")=" + nStatus.ToString() + "[MsgRcvFromDeviceErrorHandler]";
                lock(m_htNodeByNodeAddr.SyncRoot) {
                    lock(m_htNodeByDevicePath.SyncRoot) {
                        ni = (NodeInfo)m_htNodeByDevicePath[strDevicePath];
                        if(ni != null && ni.bDeviceActive) {
                            if((uint)nStatus == (uint)CHIDClient.CHIDError.CHID_E_DEVICE_REMOVED ||
                                (uint)nStatus == (uint)CHIDClient.CHIDError.CHID_E_GENERAL_FAILURE) {
                                strOBV += "Closing Device(node=" + ni.nodeAddr + ").";
                                ni.bDisconnectDevice = true;
                                m_eventDisconnectDevice.Set();
                                m_alCounter[(int)IQUSB20.COUNTER.DEVICE_FAILURE]++;
                            }
                        }
                    }
                }
                RenriRa.Log((ni != null ? ni.nodeAddr : m_nodeAddr), logType.USB, logCategory.Connect, logPriority.MAJOR,
                    DateTime.Now, "USB.MsgRcvFromDeviceErrorHandler", strOBV);

            }
            catch(ThreadInterruptedException ex) {
                throw ex;
            }
            catch(ThreadAbortException ex2) {
                throw ex2;
            }
            catch(Exception ex) {
                RenriRa.Log((ni != null ? ni.nodeAddr : m_nodeAddr), logType.USB, logCategory.Connect, logPriority.MAJOR,
                    DateTime.Now, "USB.MsgRcvFromDeviceErrorHandler", ex.Message);
            }
        }

        /// <summary>
        /// Serialises a frame as header bytes followed by payload bytes, the layout
        /// MakeFrameFromBytes reads. For example a 20-byte header and a 30-byte payload give 50
        /// bytes with the payload at offset 20. A null payload yields the header alone.
        /// </summary>
        private byte[] MakeBufferFromFrame(IQFRAME Frame) {
            byte[] header = Frame.Header.ToByteArray();
            int payloadlen = 0;
            if(Frame.Payload != null)
                payloadlen = Frame.Payload.Length;
            int resultlen = header.Length + payloadlen;
            byte[] result = new byte[resultlen];
            int i;

            for(i = 0;i < header.Length;i++) {
                result[i] = header[i];
            }

            int j = header.Length;
            int k = 0;

            while(k < payloadlen) {
                result[j] = Frame.Payload[k];

                ++k;
                ++j;
            }

            return result;
        }
        /// <summary>
        /// Filters and queues frames for the write thread. Delivery-confirm requests are answered
        /// locally and never sent. Broker logon send requests from this node to vd 0 and obj 0 get
        /// a synthesised confirm and are still sent. Address requests for an address already in the
        /// table trigger an address-used broadcast. Frames marked doNotRoute are dropped here.
        /// </summary>
        protected override void OutboundPut(IQFRAME Frame) {
            if(Frame.doNotRoute)
                return;

            if(Frame.Header.Method == (ushort)METHODS.IQMETHOD_DELIVERY_CONFIRM_REQUEST &&
                (Frame.Header.Flags & (ushort)FLAGS.IQMSGFLAG_INFORMATION) == 0) {
                // The reply swaps source and destination, carries the error flag and has no
                // payload, and it goes inbound instead of to a device.
                IQFRAME deliveryFrame = new IQFRAME(Frame);
                deliveryFrame.Header.Dest = Frame.Header.Src;
                deliveryFrame.Header.Src = Frame.Header.Dest;
                deliveryFrame.Header.Flags |= (ushort)FLAGS.IQMSGFLAG_ERROR;
                deliveryFrame.Payload = null;
                InboundPut(deliveryFrame);
                return;
            }
            else if(Frame.Header.Method == (ushort)METHODS.NMSG_BROKER_LOGON_SEND_REQUEST &&
                    (Frame.Header.Flags & (ushort)FLAGS.IQMSGFLAG_INFORMATION) == 0 &&
                    Frame.Header.Src.node == m_nodeAddr &&
                    Frame.Header.Dest.vd == 0 && Frame.Header.Dest.obj == 0) {
                // No return follows here, unlike the delivery-confirm branch, so the original
                // request is still queued after the confirm is put inbound.
                IQFRAME deliveryFrame = new IQFRAME(Frame);
                deliveryFrame.Header.Method = (ushort)METHODS.NMSG_BROKER_LOGON_SEND_CONFIRM;
                deliveryFrame.Header.Flags |= (ushort)FLAGS.IQMSGFLAG_INFORMATION;
                deliveryFrame.Header.Dest = Frame.Header.Src;
                deliveryFrame.Header.Src = Frame.Header.Dest;
                InboundPut(deliveryFrame);
            }

            if(Frame.Header.Method == (ushort)METHODS.IQMETHOD_REQUESTADDRESS) {
                IQMessaging msging = IQMessaging.GlobalMessaging;
                M_IQDATA_REQUESTADDRESS oRequestAddress = new M_IQDATA_REQUESTADDRESS();
                try {
                    // A payload that fails to parse is treated as address 0, which skips the
                    // in-use check.
                    oRequestAddress.FromByteArray(Frame.Payload);
                    oRequestAddress.Twiddle();
                }
                catch {
                    oRequestAddress.Address = 0;
                }
                if(msging != null && oRequestAddress.Address != 0) {
                    bool bAddressInUse = false;
                    lock(m_htNodeByNodeAddr.SyncRoot) {
                        bAddressInUse = m_htNodeByNodeAddr.ContainsKey(oRequestAddress.Address);
                    }
                    if(bAddressInUse) {
                        msging.SendAddressUsed(new IQNetAddress((ushort)IQNet.IQNET_BROADCAST_NODE_ADDRESS),
                            new IQNetAddress(oRequestAddress.Address));
                    }
                }
            }
            // The event is set after queuing, so a write thread blocked in WaitAny wakes at once
            // instead of after up to 10 seconds.
            base.OutboundPut(Frame);
            m_eventFramesInQueue.Set();
        }

        /// <summary>
        /// Single consumer of the outbound queue. Each pass drains every queued frame, waits up to
        /// KEEPALIVE_PERIOD_MS for a new frame or a disconnect signal, then sweeps the nodes. Stop
        /// ends the loop by interrupting the thread.
        /// </summary>
        private void WriteThread() {
            try {
                while(true) {
                    IQFRAME oFrame;
                    for(oFrame = OutboundGet();oFrame != null;oFrame = OutboundGet()) {
                        // Broadcasts go out without the guaranteed flag and are copied to every
                        // registered device. Unicasts are always marked guaranteed and go only to
                        // the node with the destination address.
                        if(oFrame.Header.Dest.node == (ushort)IQNet.IQNET_BROADCAST_NODE_ADDRESS) {
                            oFrame.Header.Flags &= (ushort)~((ushort)FLAGS.IQMSGFLAG_GUARANTEED);
                            //send to all connected nodes
                            lock(m_htNodeByNodeAddr.SyncRoot) {
                                lock(m_htNodeByDevicePath.SyncRoot) {
                                    // Iterates a snapshot because a failed write can delete nodes
                                    // through ReportSendErrorAndStopDevice while the loop runs.
                                    foreach(DictionaryEntry de in new Hashtable(m_htNodeByDevicePath)) {
                                        NodeInfo node = (NodeInfo)de.Value;
                                        IQFRAME oNewFrame = new IQFRAME(oFrame);
                                        WriteFrameToDevice(oNewFrame, node.nodeAddr);
                                    }
                                }
                            }
                            // Only these two methods also reach pending devices, which have no
                            // address yet, by raw path writes that skip WriteFrameToDevice.
                            if(oFrame.Header.Method == (ushort)METHODS.IQMETHOD_LOCATE_INSTANCE ||
                                oFrame.Header.Method == (ushort)IQMETHODS.NMSG_NODE_NOTIFY_BROADCAST_REQUEST) {
                                lock(m_aPendingDevice.SyncRoot) {
                                    foreach(string strDevicePath in m_aPendingDevice) {
                                        byte[] pbMessage = FlattenFrameToByteArray(oFrame);
                                        int nStatus = WriteRawBufferToDevicePath(oFrame, strDevicePath, pbMessage);
                                    }
                                }
                            }
                        }
                        else {
                            oFrame.Header.Flags |= (ushort)FLAGS.IQMSGFLAG_GUARANTEED;

                            //only send to device with the specified node address
                            WriteFrameToDevice(oFrame, oFrame.Header.Dest.node);
                        }
                    }
                    WaitHandle[] aWaitObjs = { m_eventFramesInQueue, m_eventDisconnectDevice };
                    WaitHandle.WaitAny(aWaitObjs, KEEPALIVE_PERIOD_MS, false);
                    // Nodes to close are collected under the lock; ConnectionInactive and
                    // DeleteNode run only after the lock is released.
                    ArrayList aDisconnectNodes = new ArrayList();
                    lock(m_htNodeByNodeAddr.SyncRoot) {
                        foreach(DictionaryEntry de in m_htNodeByNodeAddr) {
                            NodeInfo ni = (NodeInfo)de.Value;
                            // Only open devices are checked. Active ones are closed when flagged
                            // or when silent for 35 seconds, unless timeouts are disabled.
                            // Example: last frame at t=0 gives a close at the first sweep at or
                            // after t=35 s, so with sweeps up to 10 s apart the close can land as
                            // late as about t=45 s.
                            if(ni.bConnected) {
                                if(ni.bDeviceActive) {
                                    if(ni.bDisconnectDevice || (!m_bInfiniteTimeout && DateTime.Now >= ni.lastReceived.AddMilliseconds(35000))) {
                                        if(!ni.bDisconnectDevice) {
                                            string strOBV = "(vnd=" + m_oHIDClient.GetVendorID(ni.strDevicePath.ToString()) + ",prd=" + m_oHIDClient.GetProductID(ni.strDevicePath.ToString()) + ")[WriteThread]Closing Device due to timeout.";
                                            RenriRa.Log(ni.nodeAddr, logType.USB, logCategory.Connect, logPriority.MAJOR,
                                                DateTime.Now, "USB.Keepalive", strOBV);
                                        }
                                        ni.bDeviceActive = false;
                                        // DONTWAIT close here, while Stop uses a FORCE close.
                                        m_oHIDClient.CloseDevice(ni.strDevicePath.ToString(), WRITE_TIMEOUT_MS, (byte)CHIDClient.CloseType.CHID_CLT_DONTWAIT);
                                        ni.bConnected = false;
                                        aDisconnectNodes.Add(ni);
                                        m_alCounter[(int)COUNTER.KEEPALIVE_TIMEOUT]++;
                                        // A closed node gets no keepalive in the same sweep.
                                        continue;
                                    }
                                }
                                //If nothing was sent to the node in KEEPALIVE_PERIOD_MS, send the next keepalive
                                if(DateTime.Now >= ni.lastSent.AddMilliseconds(KEEPALIVE_PERIOD_MS)) {
                                    IQFRAME keepalivepacket = MakeKeepAlive(ni.nodeAddr);
                                    OutboundPut(keepalivepacket);
                                }
                            }
                        }
                    }
                    foreach(NodeInfo ni in aDisconnectNodes) {
                        m_fnConnectionInactive(this, ni.nodeAddr);
                        DeleteNode(ni);
                    }
                    aDisconnectNodes.Clear();
                    aDisconnectNodes = null;
                }
            }
            catch(ThreadInterruptedException) { }
            catch(ThreadAbortException) { }
        }

        /// <summary>
        /// Sends a frame to one registered, open node. Unknown or closed nodes are skipped silently
        /// without touching lastSent. Disco, keepalive and locate payloads are rewritten with this
        /// node's details and the node's device handle. Reset-confirm notifications are never sent
        /// over USB. A CHID_E_FAIL status is tolerated, while any other failure closes the device
        /// and removes the node.
        /// </summary>
        protected void WriteFrameToDevice(IQFRAME Frame, ushort nodeAddr) {
            if(Frame.doNotRoute)
                return;
            NodeInfo ni = null;
            lock(m_htNodeByNodeAddr.SyncRoot) {
                ni = (NodeInfo)m_htNodeByNodeAddr[nodeAddr];
            }
            if(ni == null || !ni.bConnected)
                return;

            if(Frame.Header.Method == (ushort)METHODS.IQMETHOD_DISCO ||
                Frame.Header.Method == (ushort)METHODS.IQMETHOD_KEEPALIVE ||
                Frame.Header.Method == (ushort)METHODS.IQMETHOD_LOCATE) {
                if(Frame.Payload != null) {
                    // The rewrite modifies Frame itself, which is why callers pass a fresh copy to
                    // each device.
                    AppendNetworkInfo(Frame, ni.deviceHandle, (byte)0);
                }
            }
            else if(Frame.Header.Method == (ushort)METHODS.NMSG_NODE_NOTIFY_RESET_CONFIRM) {
                return;
            }
            byte[] pbMessage = FlattenFrameToByteArray(Frame);
            int nStatus = WriteRawBufferToDevicePath(Frame, ni.strDevicePath.ToString(), pbMessage);
            if(nStatus != (int)CHIDClient.CHIDError.CHID_E_SUCCESS) {
                if(nStatus != (int)CHIDClient.CHIDError.CHID_E_FAIL) {
                    ReportSendErrorAndStopDevice(ni, nStatus);
                }
            }
            // Updated after every send attempt that gets past the filters, even a failed one; the
            // write thread uses it to decide when a keepalive is due.
            ni.lastSent = DateTime.Now;
        }
        /// <summary>
        /// Same as MakeBufferFromFrame, except that for node-notify broadcast requests the bytes at
        /// offsets 12 and 13 are forced to 0xFF. The buffer must therefore be at least 14 bytes
        /// long for that method.
        /// </summary>
        private byte[] FlattenFrameToByteArray(IQFRAME Frame) {
            byte[] pbMessage = MakeBufferFromFrame(Frame);
            if(((IQMETHODS)Frame.Header.Method == IQMETHODS.NMSG_NODE_NOTIFY_BROADCAST_REQUEST)) {
                pbMessage[12] = 0xFF;
                pbMessage[13] = 0xFF;
            }
            return pbMessage;
        }
        /// <summary>
        /// Pins the buffer only for the duration of the async send call and returns that call's
        /// status. The message type comes from the frame's guaranteed flag.
        /// </summary>
        private unsafe int WriteRawBufferToDevicePath(IQFRAME Frame, string devicePath, byte[] pbBuffer) {
            fixed(byte* ptr = pbBuffer) {
                return m_oHIDClient.SendMessageToDeviceAsync(devicePath, ptr, pbBuffer.Length, WRITE_TIMEOUT_MS,
                                ((Frame.Header.Flags & (ushort)FLAGS.IQMSGFLAG_GUARANTEED) == (ushort)FLAGS.IQMSGFLAG_GUARANTEED)
                                    ? (byte)CHIDClient.MessageType.GUARANTEED
                                    : (byte)CHIDClient.MessageType.NOTGUARANTEED);
            }
        }
        /// <summary>
        /// Closes the device at once on the calling thread, unlike the error callbacks, which defer
        /// to the write thread. The write thread can call this while holding both table locks, so
        /// ConnectionInactive handlers may run under those locks.
        /// </summary>
        private void ReportSendErrorAndStopDevice(NodeInfo ni, int nStatus) {
            string strOBV = "(vnd=" + m_oHIDClient.GetVendorID(ni.strDevicePath.ToString()) + ",prd=" + m_oHIDClient.GetProductID(ni.strDevicePath.ToString()) + ")=" + nStatus.ToString() + "[WriteFrameToDevice.m_oHIDClient.SendMessageToDeviceAsync]";
            RenriRa.Log(ni.nodeAddr, logType.USB, logCategory.Connect, logPriority.MAJOR,
                DateTime.Now, "USB.SendMessageToDeviceAsync", strOBV);

            m_oHIDClient.CloseDevice(ni.strDevicePath.ToString(), WRITE_TIMEOUT_MS, (byte)CHIDClient.CloseType.CHID_CLT_DONTWAIT);
            ni.bConnected = false;
            ni.bDeviceActive = false;
            m_fnConnectionInactive(this, ni.nodeAddr);
            DeleteNode(ni);
        }
        /// <summary>
        /// Every send error is counted as SENT_TIMEOUT whatever its status. Errors from devices
        /// without a NodeInfo are dropped unlogged. A removal or general failure on an active node
        /// flags it so the write thread closes it.
        /// </summary>
        private unsafe void MsgSendToDeviceErrorHandler(string strDevicePath, int nErrorStatus, byte* pbMessage, int nCount) {
            m_alCounter[(int)IQUSB20.COUNTER.SENT_TIMEOUT]++;
            NodeInfo ni = null;
            lock(m_htNodeByNodeAddr.SyncRoot) {
                lock(m_htNodeByDevicePath.SyncRoot) {
                    ni = (NodeInfo)m_htNodeByDevicePath[strDevicePath];
                }
            }
            if(ni == null) {
                return;
            }
            string strOBV = "(vnd=" + m_oHIDClient.GetVendorID(ni.strDevicePath.ToString()) + ",prd=" + m_oHIDClient.GetProductID(ni.strDevicePath.ToString()) + ")=" + nErrorStatus.ToString() + "[MsgSendToDeviceErrorHandler]";
            if(ni.bDeviceActive) {
                if((uint)nErrorStatus == (uint)CHIDClient.CHIDError.CHID_E_DEVICE_REMOVED ||
                    (uint)nErrorStatus == (uint)CHIDClient.CHIDError.CHID_E_GENERAL_FAILURE) {
                    strOBV += "Closing Device(node=" + ni.nodeAddr + ").";
                    ni.bDisconnectDevice = true;
                    m_eventDisconnectDevice.Set();
                    m_alCounter[(int)IQUSB20.COUNTER.DEVICE_FAILURE]++;
                }
            }
            RenriRa.Log(ni.nodeAddr, logType.USB, logCategory.Connect, logPriority.MAJOR,
                DateTime.Now, "USB.SendMessageToDevice", strOBV);
        }
        /// <summary>
        /// Only counts; no node state changes on success.
        /// </summary>
        private unsafe void MsgSendToDeviceSuccessHandler(string strDevicePath, byte* pbMessage, int nCount) {
            m_alCounter[(int)IQUSB20.COUNTER.SENT_SUCCESS]++;
        }
        /// <summary>
        /// Coalesces set-value messages. A new SV_SETV frame takes the place of a queued SV_SETV
        /// with the same source and destination whose list has the same IDs in the same order.
        /// Example: queued IDs [5,7] and new [5,7] are replaced; new [7,5] or [5] are not. Returns
        /// true only after overwriting a queued item's contents.
        /// </summary>
        private unsafe bool OnReplaceMessageHandler(Queue qMessage, byte* pbMessage, int nCount) {
            IQFRAME newframe = MakeFrameFromBytes(pbMessage, nCount);
            if(newframe == null)
                return false;
            if(newframe.Header.Method == (ushort)METHODS.IQMETHOD_SV_SETV) {
                M_IQDATA_MULTISVSET newmsg = new M_IQDATA_MULTISVSET();
                newmsg.FromByteArray(newframe.Payload);
                newmsg.Twiddle();
                foreach(CSendMessageQueueItem item in qMessage) {
                    // Queued items are parsed with the same routine, so items that fail to parse
                    // are skipped rather than matched.
                    IQFRAME oldframe = MakeFrameFromBytes(item.pbMessage, item.nCount);
                    if(oldframe != null && oldframe.Header.Method == (ushort)METHODS.IQMETHOD_SV_SETV &&
                        oldframe.Header.Src == newframe.Header.Src && oldframe.Header.Dest == newframe.Header.Dest) {
                        M_IQDATA_MULTISVSET oldmsg = new M_IQDATA_MULTISVSET();
                        oldmsg.FromByteArray(oldframe.Payload);
                        oldmsg.Twiddle();
                        if(oldmsg.SvList.Length == newmsg.SvList.Length) {
                            bool bReplace = true;
                            for(int i = 0;i < oldmsg.SvList.Length;i++) {
                                if(oldmsg.SvList[i].ID != newmsg.SvList[i].ID) {
                                    bReplace = false;
                                    break;
                                }
                            }
                            if(bReplace) {
                                item.ReplaceMessageContents(pbMessage, nCount);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the disco data at the start of the payload and overwrites it with this node's own
        /// address, cost, size, GUID, network and period. A USBNetInfo with the given flags and
        /// device handle is then appended. Example: for a node with handle 3 the payload ends with
        /// a net info carrying handle 3. A null payload is left untouched.
        /// </summary>
        private void AppendNetworkInfo(IQFRAME Frame, ulong deviceHandle, byte flags) {
            if(Frame.Payload == null) {
                return;
            }
            M_IQDATA_DISCO disco_info = new M_IQDATA_DISCO();
            disco_info.FromByteArray(Frame.Payload);
            disco_info.Twiddle();
            disco_info.Node = m_nodeAddr;
            disco_info.Cost = 10;
            disco_info.MaxMessageSize = 1048576;
            Buffer.BlockCopy(m_appGuid.Guid, 0, disco_info.Guid.Guid, 0, 16);
            disco_info.NetworkID = (byte)NETWORK_ID.USB;
            disco_info.KeepAlivePeriod = KEEPALIVE_PERIOD_MS;
            disco_info.Twiddle();
            Frame.Payload = disco_info.ToByteArray();
            USBNetInfo ni = new USBNetInfo(flags, deviceHandle);
            ni.Twiddle();
            byte[] abyNetInfo = ni.ToByteArray();
            byte[] pbuffer = new byte[Frame.Payload.Length + abyNetInfo.Length];
            Frame.Payload.CopyTo(pbuffer, 0);
            abyNetInfo.CopyTo(pbuffer, Frame.Payload.Length);
            Frame.Payload = pbuffer;
        }
        /// <summary>
        /// Per-device state shared by both tables. bConnected means the HID device is open, and
        /// bDeviceActive means ConnectionActive has been raised. bDisconnectDevice asks the write
        /// thread to close the device.
        /// </summary>
        private class NodeInfo {
            public ushort nodeAddr;
            public string strDevicePath;
            public uint maxMessageSize;
            public DateTime lastSent;
            public DateTime lastReceived;
            public bool bDisconnectDevice;
            public bool bDeviceActive;
            public bool bConnected;
            public IQNetHeader header;
            public M_IQINFO_DISCO discoMsg;
            public ulong deviceHandle;
            /// <summary>
            /// Shared by all instances; Interlocked.Increment gives each NodeInfo a distinct handle
            /// starting at 1, even across threads.
            /// </summary>
            static long nextDeviceHandle = 0;
            public NodeInfo() {
                nodeAddr = 0;
                bDeviceActive = false;
                // Both timestamps start at creation, so a new node gets the full 35 seconds before
                // a silence timeout and its first keepalive about 10 seconds later.
                lastSent = DateTime.Now;
                lastReceived = DateTime.Now;
                bDisconnectDevice = false;
                maxMessageSize = 65000;
                header = null;
                discoMsg = null;
                bConnected = false;
                deviceHandle = (ulong)Interlocked.Increment(ref nextDeviceHandle);
            }
        }

        /// <summary>
        /// Registers a node under its source address and device path, but only if neither key is
        /// already present. A clash returns false and leaves both tables unchanged. On success
        /// every pending entry for the path is removed, using the same index step-back as the
        /// device-list handler.
        /// </summary>
        private bool AddNode(IQNetHeader Header, M_IQINFO_DISCO Msg, string strDevicePath) {
            NodeInfo ni = new NodeInfo();
            ni.nodeAddr = Header.Src.node;
            ni.strDevicePath = strDevicePath;
            ni.header = Header;
            ni.discoMsg = Msg;

            lock(m_htNodeByNodeAddr.SyncRoot) {
                lock(m_htNodeByDevicePath.SyncRoot) {
                    if(m_htNodeByNodeAddr.ContainsKey(ni.nodeAddr) ||
                        m_htNodeByDevicePath.ContainsKey(ni.strDevicePath)) {
                        return false;
                    }
                    m_htNodeByNodeAddr.Add(ni.nodeAddr, ni);
                    m_htNodeByDevicePath.Add(ni.strDevicePath, ni);
                }
            }
            lock(m_aPendingDevice.SyncRoot) {
                for(int i = 0;i < m_aPendingDevice.Count;i++) {
                    if(m_aPendingDevice[i].ToString() == strDevicePath) {
                        m_aPendingDevice.RemoveAt(i--);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Removes the node from both tables under its current address and path. Removing a key
        /// that is absent does nothing, so repeated deletes are harmless.
        /// </summary>
        private void DeleteNode(NodeInfo ni) {
            if(ni == null)
                return;

            lock(m_htNodeByNodeAddr.SyncRoot) {
                lock(m_htNodeByDevicePath.SyncRoot) {
                    m_htNodeByNodeAddr.Remove(ni.nodeAddr);
                    m_htNodeByDevicePath.Remove(ni.strDevicePath);
                }
            }
        }

        // Post Windows Vista A5 we started a new process for each application for session 0.  Fine, but for USB devices
        // the node address assigned is the HIDclientHandle which is specific to this process and is not applicaple
        // globally.  Therefore, when a device connects and the provided node address is already in use assumble that
        // the USB device has been unplugged and replug and assumed its new software client HIDClientHandle.  Therefore
        // we assume that the old node is invalid and will never be used again by that USBHID device.
        // root cause of bug 124005
        private void CheckForChangedAddress( M_IQINFO_DISCO Msg, IQNetHeader Header, IQFRAME Frame ) {
            // Looks for a registered node whose disco GUID matches but whose address differs from
            // the Node this disco advertises. Such a node is re-keyed rather than treated as a new
            // device.
            NodeInfo oldNodeInfo = null;
            lock( m_htNodeByNodeAddr.SyncRoot ) {
                foreach( DictionaryEntry de in m_htNodeByNodeAddr ) {
                    NodeInfo nodeinfo = (NodeInfo)de.Value;
                    if( Msg.Guid.Equals( nodeinfo.discoMsg.Guid ) && Msg.Node != nodeinfo.nodeAddr ) {
                        oldNodeInfo = nodeinfo;
                        break;
                    }
                }
            }
            if( oldNodeInfo != null ) {
                // Listeners hear about the move before the old address is reported inactive and
                // the new one active.
                m_fnNodeAddressChanged( this, oldNodeInfo.nodeAddr, Msg.Node );
                lock( m_htNodeByNodeAddr.SyncRoot ) {
                    // Only the address table is re-keyed; the path table holds the same object
                    // under an unchanged path, so it needs no update.
                    m_htNodeByNodeAddr.Remove( oldNodeInfo.nodeAddr );
                }
                m_fnConnectionInactive( this, oldNodeInfo.nodeAddr );
                oldNodeInfo.nodeAddr = Msg.Node;
                oldNodeInfo.header = Header;
                oldNodeInfo.discoMsg = Msg;
                lock( m_htNodeByNodeAddr.SyncRoot ) {
                    m_htNodeByNodeAddr.Add( oldNodeInfo.nodeAddr, oldNodeInfo );
                }
                Router oRouter = Router.GlobalNetwork;
                oRouter.Sessions.SetDiscoInfo( Frame.Header.Src.node, Frame, GetNetInfo( Frame.Header.Src.node ), this );
                // The node is reported active under its new address with the same cost 10 used for
                // first activation.
                m_fnConnectionActive( this, oldNodeInfo.nodeAddr, 10, Msg.Guid.Guid );
            }
        }
        /// <summary>
        /// Callback for a newly active node, carrying its address, a link cost (always 10 here) and
        /// its 16-byte GUID.
        /// </summary>
        public delegate bool ConnectionActiveHandler(Protocol proto, ushort NodeId, ushort Cost, byte[] guid);
        public delegate void ConnectionInactiveHandler(Protocol proto, ushort NodeId);
        public delegate void NodeAddressChangedHandler(Protocol proto, ushort AddressOld, ushort AddressNew);
    }
}
