using System;
using System.Collections.Generic;
using System.ComponentModel;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The part of IQMessaging that none of its other files holds: the messaging object the program shares,
    /// the sequence counter, the tests on headers and flags, the error replies, the delegate types and
    /// backing fields of the events declared with accessors, and the decoder that turns each received frame
    /// into the event declared for its message.
    /// </summary>
    public partial class IQMessaging
    {
        /// <summary>HiQnet error code of a reply to a message whose header could not be read.</summary>
        private const ushort ERROR_BAD_HEADER = 2;

        public static IQMessaging GlobalMessaging;

        private static object seqNumLock = new object();
        private static ushort count;

        private MultiPartMessageHandler _multiPartHandler;
        private DateTime _lastMeterProcessing = DateTime.MinValue;

        #region Delegates and backing fields of the events declared with accessors

        public delegate void ReceiveMultiSvGetValueStringHandler(ushort[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvGetValueStringInfoHandler(SV_DATA_STRING[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvBumpHandler(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvBumpPercentHandler(SV_DATA_PERCENT[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveRequestAddressHandler(ushort Address, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveAddressUsedHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSetAddressHandler(byte[] SerialNumber, ushort NewAddress, NETWORK_ID NetID, INetInfo NetInfo, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvGetAttributesHandler(MULTI_ATTRIB_LIST_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvGetAttributesInfoHandler(MULTI_ATTRIB_LIST_INFO[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags, IQFRAME Frame);
        public delegate void ReceiveMultiSvSetAttributesHandler(MULTI_ATTRIB_LIST_INFO[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags, IQFRAME Frame);
        public delegate void ReceiveGetAttributesHandler(ushort[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetAttributesInfoHandler(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSetAttributesHandler(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvSubscribeHandler(SUBSCRIBE_DATA[] List, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvSubscribeStringHandler(IQNetAddress Addr, ushort[] SubscriptionList, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvSubscribePercentHandler(SUBSCRIBE_DATA[] SubscriptionsList, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveMultiSvUnsubscribeHandler(IQNetAddress Addr, ushort[] SubscriptionList, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSvSubscribeAllHandler(IQNetAddress Addr, byte Type, ushort Rate, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSvUnsubscribeAllHandler(IQNetAddress Addr, byte Type, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSubscribeEventLogHandler(ushort MaxMessageSize, uint InterestMask, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveEventLogSubscriptionDataHandler(EventLogData[] Events, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveCreateVDHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags, byte VdAddr, ushort VdClassId, byte StoreAction, byte DataType, ushort StoreId);
        public delegate void ReceiveEndCreateVDHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags, byte VdAddr);
        public delegate void ReceiveDescribeVDHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetVdListHandler(string WorkgroupPath, IQNetAddress Dest, IQNetAddress Src, ushort Flags);

        private ReceiveMultiSvGetValueStringHandler bp;
        private ReceiveMultiSvGetValueStringInfoHandler bq;
        private ReceiveMultiSvBumpHandler br;
        private ReceiveMultiSvBumpPercentHandler bs;
        private ReceiveRequestAddressHandler bt;
        private ReceiveAddressUsedHandler bu;
        private ReceiveSetAddressHandler bv;
        private ReceiveMultiSvGetAttributesHandler bw;
        private ReceiveMultiSvGetAttributesInfoHandler bx;
        private ReceiveMultiSvSetAttributesHandler bz;
        private ReceiveGetAttributesHandler ca;
        private ReceiveGetAttributesInfoHandler cc;
        private ReceiveSetAttributesHandler cd;
        private ReceiveMultiSvSubscribeHandler ce;
        private ReceiveMultiSvSubscribeStringHandler cf;
        private ReceiveMultiSvSubscribePercentHandler cg;
        private ReceiveMultiSvUnsubscribeHandler ch;
        private ReceiveSvSubscribeAllHandler cj;
        private ReceiveSvUnsubscribeAllHandler ck;
        private ReceiveSubscribeEventLogHandler cl;
        private ReceiveEventLogSubscriptionDataHandler cm;
        private ReceiveCreateVDHandler cn;
        private ReceiveEndCreateVDHandler co;
        private ReceiveDescribeVDHandler cp;
        private ReceiveGetVdListHandler cq;

        #endregion

        #region Tests on headers and flags

        public static bool IsINFO(ushort flags)
        {
            return (flags & FLAGS.IQMSGFLAG_INFORMATION) != 0;
        }

        public static bool IsGUARANTEED(ushort flags)
        {
            return (flags & FLAGS.IQMSGFLAG_GUARANTEED) != 0;
        }

        public static bool IsERROR(ushort flags)
        {
            return (flags & FLAGS.IQMSGFLAG_ERROR) != 0;
        }

        /// <summary>
        /// The network services below the application ones (disco, network info, addressing, goodbye,
        /// bridging) carry no session number; hello carries one but for its query.
        /// </summary>
        public static bool IsMethodExemptFromSession(IQNetHeader header)
        {
            return header.Method < (ushort)METHODS.IQMSG_MULTISVSET && header.Method != (ushort)METHODS.IQMSG_HELLO;
        }

        public static bool IsMethodHelloQuery(IQNetHeader header)
        {
            return header.Method == (ushort)METHODS.IQMSG_HELLO && !IsINFO(header.Flags);
        }

        public static bool IsMessageBroadcast(IQNetHeader header)
        {
            return header.Dest.node == 0xFFFF;
        }

        #endregion

        #region Error replies

        /// <summary>
        /// Answers a message whose header could not be read: an error frame to the node named in its source
        /// address bytes, when they arrived, through the program's messaging.
        /// </summary>
        public static void SendErrorMessageHeaderBad(byte[] header, PhyAddress from, string message)
        {
            IQMessaging messaging = GlobalMessaging;
            if (messaging == null || header == null || header.Length < 12)
                return;

            IQNetAddress src = new IQNetAddress((ushort)((header[6] << 8) | header[7]), header[8], (uint)((header[9] << 16) | (header[10] << 8) | header[11]));
            if (src.node == 0xFFFF || src.node == messaging.MyNode)
                return;
            ushort method = (header.Length >= 20) ? (ushort)((header[18] << 8) | header[19]) : (ushort)0;

            IQFRAME frame = CreateFrame(method, src, messaging.MyAddress, FLAGS.IQMSGFLAG_ERROR);
            frame.Header.ErrorCode = ERROR_BAD_HEADER;
            frame.Header.ErrorString = message ?? ("Bad header" + ((from == null) ? string.Empty : " from " + from.Address));
            messaging.SendFrame(frame, null);
        }

        /// <summary>
        /// Answers a message that was read but failed: an error frame with the code and text. A received frame
        /// is answered to its source; a frame the caller built as the answer is sent as addressed.
        /// </summary>
        public bool SendErrorMessageHeaderOK(IQFRAME frame, ushort errorCode, string message, bool received)
        {
            IQNetAddress dest = received ? frame.Header.Src : frame.Header.Dest;
            IQNetAddress src = received ? frame.Header.Dest : frame.Header.Src;
            IQFRAME error = CreateFrame(frame.Header.Method, dest, src, FLAGS.IQMSGFLAG_ERROR);
            if (error.Header.Src.node == 0xFFFF)
                error.Header.Src = MyAddress;
            error.Header.ErrorCode = errorCode;
            error.Header.ErrorString = message ?? string.Empty;
            return SendFrame(error, null);
        }

        #endregion

        #region Dispatch

        /// <summary>
        /// Takes one frame routed to this node, if one waits, and raises the event declared for its message.
        /// Multi-part frames are put together first. The coalesced state variable sets are passed on at the
        /// meter subscription rate. Events are raised on the synchronizer's thread when one was given.
        /// </summary>
        /// <returns>false when no frame waited</returns>
        private bool DispatchInbound()
        {
            MeterDataContainer meters = _meterDataContainer;
            if (meters != null && DateTime.Now >= _lastMeterProcessing.AddMilliseconds(_meterSubscriptionRate))
            {
                _lastMeterProcessing = DateTime.Now;
                Deliver(delegate { meters.ProcessSVsIntoStorage(); });
            }

            IQFRAME frame = _GUIConnection.ReceiveFrame() as IQFRAME;
            if (frame == null)
                return false;
            AddReceivedTraceItem(frame);

            if ((frame.Header.Flags & FLAGS.IQMSGFLAG_MULTIPART) != 0)
            {
                if (_multiPartHandler == null)
                    _multiPartHandler = new MultiPartMessageHandler(new MultiPartMessageHandler.MessagePutDelegate(PutWholeFrame));
                _multiPartHandler.HandleMessage(frame, null);
            }
            else
            {
                Deliver(delegate { DispatchFrame(frame); });
            }
            return true;
        }

        /// <summary>
        /// Lists a frame that arrived in the trace window, if tracing is on, as AddTraceItem lists one that is sent.
        /// </summary>
        private void AddReceivedTraceItem(IQFRAME frame)
        {
            IQTrace trace = _TraceForm;
            if (trace == null)
                return;
            IQTrace.IQTraceMessageItem item = new IQTrace.IQTraceMessageItem();
            item._Dir = IQTrace.IQDirection.RECEIVE;
            item._sMessageName = MessageName(frame.Header.Method);
            item._nLength = frame.Header.TotalPacketLength;
            item._From = frame.Header.Src;
            item._To = frame.Header.Dest;
            item._frameHeader = frame.Header;
            item._sMessageData = "Header:\r\n" + frame.Header.ToString() + "\r\n";
            item._sFrameData = new IQNetHeader(frame.Header).ToBytes() + "\r\n";
            if (frame.Payload != null)
                item._sFrameData += string.Concat(Array.ConvertAll(frame.Payload, b => b.ToString("X2") + " "));
            trace.AddMessageItem(item);
        }

        private void Deliver(Action raise)
        {
            ISynchronizeInvoke sync = _Synchronizer;
            if (sync != null && sync.InvokeRequired)
                sync.BeginInvoke(new Action<Action>(RaiseLogged), new object[] { raise });
            else
                raise();
        }

        /// <summary>
        /// Raises events on the synchronizer's thread, logging what fails there as the dispatch thread does.
        /// </summary>
        private void RaiseLogged(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                RenriRa.Log(MyNode, logType.Error, logCategory.Exception, logPriority.Medium, DateTime.Now, "Invalid Message", ex.ToString());
            }
        }

        /// <summary>
        /// Receives what the multi-part handler puts out: the whole message, or the acknowledgement it answers with.
        /// </summary>
        private bool PutWholeFrame(IQFRAME frame, ConnectionItem ci)
        {
            if ((frame.Header.Flags & FLAGS.IQMSGFLAG_ACK) != 0 && frame.Header.Dest.node != MyNode)
                _GUIConnection.SendFrame(frame);
            else
                Deliver(delegate { DispatchFrame(frame); });
            return true;
        }

        private static T Decode<T>(IQFRAME frame) where T : M_IQMESSAGE, new()
        {
            T payload = new T();
            payload.FromByteArray(frame.Payload);
            payload.Twiddle();
            return payload;
        }

        private void SendAck(IQFRAME frame)
        {
            IQFRAME ack = CreateFrame(frame.Header.Method, frame.Header.Src, MyAddress, FLAGS.IQMSGFLAG_ACK);
            ack.Header.SequenceNum = frame.Header.SequenceNum;
            SendFrame(ack, null);
        }

        private void DispatchFrame(IQFRAME frame)
        {
            IQNetHeader header = frame.Header;
            IQNetAddress Dest = header.Dest;
            IQNetAddress Src = header.Src;
            ushort Flags = header.Flags;
            bool info = IsINFO(Flags);

            if ((Flags & FLAGS.IQMSGFLAG_ACK) != 0)
            {
                if (ReceiveACK != null)
                    ReceiveACK(header);
                return;
            }
            if ((Flags & FLAGS.IQMSGFLAG_REQACK) != 0)
                SendAck(frame);
            if (IsERROR(Flags) && header.Method != (ushort)METHODS.IQMSG_HELLO)
            {
                // an answer that reports a failure: nothing to decode, nothing declared to raise
                RenriRa.Log(Src.node, logType.Warning, logCategory.Protocol, logPriority.Medium, DateTime.Now,
                    MessageName(header.Method), string.Format("Error {0} from {1}: {2}", header.ErrorCode, Src, header.ErrorString));
                return;
            }

            switch ((METHODS)header.Method)
            {
                case METHODS.IQMSG_DISCO:
                case METHODS.IQMSG_SET_PROXY:
                {
                    M_IQINFO_DISCO disco = Decode<M_IQINFO_DISCO>(frame);
                    INetInfo netInfo = null;
                    int ofs = disco.SizeOf();
                    if ((disco.NetworkID == (byte)NETWORK_ID.TCPIP || disco.NetworkID == (byte)NETWORK_ID.ETHERNET_AVB)
                        && frame.Payload.Length >= ofs + TCPIPNetworkInfo.Size)
                    {
                        byte[] niBytes = new byte[TCPIPNetworkInfo.Size];
                        Buffer.BlockCopy(frame.Payload, ofs, niBytes, 0, TCPIPNetworkInfo.Size);
                        netInfo = (disco.NetworkID == (byte)NETWORK_ID.TCPIP) ? new TCPIPNetworkInfo(niBytes) : new AVBNetworkInfo(niBytes);
                    }
                    ReceiveDiscoHandler handler;
                    if (header.Method == (ushort)METHODS.IQMSG_SET_PROXY)
                        handler = ReceiveSetProxy;
                    else if (disco.KeepAlivePeriod == 0)
                        handler = info ? ReceiveDiscoInfoFailSafe : ReceiveDiscoFailSafe;
                    else
                        handler = info ? ReceiveDiscoInfo : ReceiveDisco;
                    if (handler != null)
                        handler(disco.Node, disco.Cost, disco.Guid, disco.MaxMessageSize, disco.NetworkID, Dest, Src, Flags, netInfo);
                    break;
                }
                case METHODS.IQMSG_GETNETWORKINFO:
                    if (info)
                    {
                        M_IQINFO_GETNETWORKINFO ni = Decode<M_IQINFO_GETNETWORKINFO>(frame);
                        if (ReceiveGetNetworkInfo != null)
                            ReceiveGetNetworkInfo(ni.Guid, ni.networkInfoInterfaces, Dest, Src, Flags);
                    }
                    else if (ReceiveGetNetworkInfoRequest != null)
                        ReceiveGetNetworkInfoRequest(Decode<M_IQDATA_GETNETWORKINFO>(frame).Guid, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_REQUESTADDRESS:
                    if (bt != null)
                        bt(Decode<M_IQDATA_REQUESTADDRESS>(frame).Address, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_ADDRESSUSED:
                    if (bu != null)
                        bu(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_SETADDRESS:
                    if (bv != null)
                    {
                        M_IQDATA_SETADDRESS sa = Decode<M_IQDATA_SETADDRESS>(frame);
                        bv(sa.SerialNumber, sa.Node, (NETWORK_ID)sa.NetworkID, sa.NetInfo, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_GOODBYE:
                    if (ReceiveGoodbye != null)
                        ReceiveGoodbye(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_HELLO:
                {
                    M_IQDATA_HELLO hello = (frame.Payload == null) ? new M_IQDATA_HELLO() : Decode<M_IQDATA_HELLO>(frame);
                    ReceiveHelloHandler handler = IsERROR(Flags) ? ReceiveHelloError : (info ? ReceiveHelloInfo : ReceiveHelloQuery);
                    if (handler != null)
                        handler(Dest, Src, Flags, hello.sessionNo, hello.flagMask);
                    break;
                }
                case METHODS.IQMSG_HIQNET_BRIDGING:
                    if (ReceiveBridging != null)
                    {
                        M_IQDATA_HIQNET_BRIDGING bridging = Decode<M_IQDATA_HIQNET_BRIDGING>(frame);
                        ReceiveBridging(bridging.time, bridging.Guid, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_MULTISVSET:
                {
                    MeterDataContainer meters = _meterDataContainer;
                    if (meters != null)
                        meters.AddReceiveMultiSvSet(Decode<M_IQDATA_MULTISVSET>(frame).SvList, Dest, Src, Flags);
                    break;
                }
                case METHODS.IQMSG_MULTIOBJECTSVSET:
                {
                    MeterDataContainer meters = _meterDataContainer;
                    if (meters != null)
                        meters.AddReceiveMultiObjectSvSet(Decode<M_IQDATA_MULTIOBJECTSVSET>(frame).ObjSvList, Dest, Src, Flags);
                    break;
                }
                case METHODS.IQMSG_MULTISVSETPERCENT:
                    if (ReceiveMultiSvSetPercent != null)
                        ReceiveMultiSvSetPercent(Decode<M_IQDATA_MULTISVSETPERCENT>(frame).SvList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVGET:
                    if (info)
                    {
                        if (ReceiveMultiSvGetInfo != null)
                            ReceiveMultiSvGetInfo(Decode<M_IQINFO_MULTISVGET>(frame).SvList, Dest, Src, Flags);
                    }
                    else if (ReceiveMultiSvGet != null)
                        ReceiveMultiSvGet(Decode<M_IQDATA_MULTISVGET>(frame).SvList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVGETPERCENT:
                    if (info)
                    {
                        if (ReceiveMultiSvGetPercentInfo != null)
                            ReceiveMultiSvGetPercentInfo(Decode<M_IQINFO_MULTISVGETPERCENT>(frame).SvList, Dest, Src, Flags);
                    }
                    else if (ReceiveMultiSvGetPercent != null)
                        ReceiveMultiSvGetPercent(Decode<M_IQDATA_MULTISVGETPERCENT>(frame).SvList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVGETVALUESTRING:
                    if (info)
                    {
                        if (bq != null)
                            bq(Decode<M_IQINFO_MULTISVGETVALUESTRING>(frame).SvList, Dest, Src, Flags);
                    }
                    else if (bp != null)
                        bp(Decode<M_IQDATA_MULTISVGETPERCENT>(frame).SvList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVBUMP:
                    if (br != null)
                        br(Decode<M_IQDATA_MULTISVBUMP>(frame).SvList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVBUMPPERCENT:
                    if (bs != null)
                        bs(Decode<M_IQDATA_MULTISVBUMPPERCENT>(frame).SvList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVGETATTRIBUTES:
                    if (info)
                    {
                        if (bx != null)
                            bx(Decode<M_IQINFO_MULTISVGETATTRIBUTES>(frame).Attributes, Dest, Src, Flags, frame);
                    }
                    else if (bw != null)
                        bw(Decode<M_IQDATA_MULTISVGETATTRIBUTES>(frame).Attributes, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVSETATTRIBUTES:
                    if (bz != null)
                        bz(Decode<M_IQDATA_MULTISVSETATTRIBUTES>(frame).Attributes, Dest, Src, Flags, frame);
                    break;
                case METHODS.IQMSG_GETATTRIBUTES:
                    if (info)
                    {
                        if (cc != null)
                            cc(Decode<M_IQINFO_GETATTRIBUTES>(frame).Attributes, Dest, Src, Flags);
                    }
                    else if (ca != null)
                        ca(Decode<M_IQDATA_GETATTRIBUTES>(frame).AIDs, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_SETATTRIBUTES:
                    if (cd != null)
                        cd(Decode<M_IQINFO_GETATTRIBUTES>(frame).Attributes, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVSUBSCRIBE:
                    if (ce != null)
                        ce(Decode<M_IQDATA_MULTISVSUBSCRIBE>(frame).List, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVSUBSCRIBESTRING:
                    if (cf != null)
                    {
                        M_IQDATA_MULTISVSUBSCRIBESTRING sub = Decode<M_IQDATA_MULTISVSUBSCRIBESTRING>(frame);
                        cf(sub.Addr, sub.SvList, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_MULTISVSUBSCRIBEPERCENT:
                    if (cg != null)
                        cg(Decode<M_IQDATA_MULTISVSUBSCRIBE>(frame).List, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_MULTISVUNSUBSCRIBE:
                    if (ch != null)
                    {
                        M_IQDATA_MULTISVSUBSCRIBESTRING unsub = Decode<M_IQDATA_MULTISVSUBSCRIBESTRING>(frame);
                        ch(unsub.Addr, unsub.SvList, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_SVSUBSCRIBEALL:
                    if (cj != null)
                    {
                        M_IQDATA_SVSUBSCRIBEALL all = Decode<M_IQDATA_SVSUBSCRIBEALL>(frame);
                        cj(all.Addr, all.Type, all.Rate, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_SVUNSUBSCRIBEALL:
                    if (ck != null)
                    {
                        M_IQDATA_SVUNSUBSCRIBEALL all = Decode<M_IQDATA_SVUNSUBSCRIBEALL>(frame);
                        ck(all.Addr, all.Type, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_SUBSCRIBEEVENTLOG:
                    if (cl != null)
                    {
                        M_IQDATA_SUBSCRIBEEVENTLOG sub = Decode<M_IQDATA_SUBSCRIBEEVENTLOG>(frame);
                        cl(sub.MaxMessageSize, sub.InterestMask, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_EVENTLOGSUBSCRIPTIONDATA:
                    if (cm != null)
                        cm(Decode<M_IQDATA_EVENTLOGSUBSCRIPTIONDATA>(frame).Events, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_CREATEVD:
                    if (cn != null)
                    {
                        M_IQDATA_CREATEVD vd = Decode<M_IQDATA_CREATEVD>(frame);
                        cn(Dest, Src, Flags, vd.VdAddr, vd.VdClassId, vd.StoreAction, vd.DataType, vd.StoreId);
                    }
                    break;
                case METHODS.IQMSG_ENDCREATEVD:
                    if (co != null)
                        co(Dest, Src, Flags, Decode<M_IQDATA_ENDCREATEVD>(frame).VdAddr);
                    break;
                case METHODS.IQMSG_DESCRIBEVD:
                    if (cp != null)
                        cp(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_GETVDLIST:
                    if (info)
                    {
                        M_IQINFO_GETVDLIST list = Decode<M_IQINFO_GETVDLIST>(frame);
                        if (ReceiveGetVdListInfo != null)
                            ReceiveGetVdListInfo(list.WorkgroupPath, list.Vds, Dest, Src, Flags);
                    }
                    else if (cq != null)
                        cq(Decode<M_IQDATA_GETVDLIST>(frame).WorkgroupPath, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_SETSVLIST:
                    if (ReceiveSetSvList != null)
                        ReceiveSetSvList(Decode<M_IQDATA_SETSVLIST>(frame).SvList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_GETSVLIST:
                    if (info)
                    {
                        if (ReceiveGetSvListInfo != null)
                            ReceiveGetSvListInfo(Decode<M_IQDATA_SETSVLIST>(frame).SvList, Dest, Src, Flags);
                    }
                    else if (ReceiveGetSvList != null)
                        ReceiveGetSvList(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_SETOBJECTLIST:
                    if (ReceiveSetObjectList != null)
                        ReceiveSetObjectList(Decode<M_IQDATA_SETOBJECTLIST>(frame).ObjList, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_GETOBJECTLIST:
                    if (info)
                    {
                        if (ReceiveGetObjectListInfo != null)
                            ReceiveGetObjectListInfo(Decode<M_IQDATA_SETOBJECTLIST>(frame).ObjList, Dest, Src, Flags);
                    }
                    else if (ReceiveGetObjectList != null)
                        ReceiveGetObjectList(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_GETVDIOLIST:
                    if (info)
                    {
                        M_IQDATA_SETVDIOLIST io = Decode<M_IQDATA_SETVDIOLIST>(frame);
                        if (ReceiveGetVdIoListInfo != null)
                            ReceiveGetVdIoListInfo(io.SourceNode, io.List, Dest, Src, Flags);
                    }
                    else if (ReceiveGetVdIoList != null)
                        ReceiveGetVdIoList(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_SETVDIOLIST:
                    if (ReceiveSetVdIoList != null)
                    {
                        M_IQDATA_SETVDIOLIST io = Decode<M_IQDATA_SETVDIOLIST>(frame);
                        ReceiveSetVdIoList(io.SourceNode, io.List, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_GETOBJIOLIST:
                    if (info)
                    {
                        M_IQDATA_SETVDIOLIST io = Decode<M_IQDATA_SETVDIOLIST>(frame);
                        if (ReceiveGetObjIOListInfo != null)
                            ReceiveGetObjIOListInfo(io.SourceNode, io.List, Dest, Src, Flags);
                    }
                    else if (ReceiveGetObjIOList != null)
                        ReceiveGetObjIOList(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_SETOBJIOLIST:
                    if (ReceiveSetObjIOList != null)
                    {
                        M_IQDATA_SETVDIOLIST io = Decode<M_IQDATA_SETVDIOLIST>(frame);
                        ReceiveSetObjIOList(io.SourceNode, io.List, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_STORE:
                    if (ReceiveStoreVenue != null)
                    {
                        M_IQDATA_STORE store = Decode<M_IQDATA_STORE>(frame);
                        ReceiveStoreVenue(store.Action, store.Number, store.WorkgroupPath, store.Scope, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_RECALL:
                    if (ReceiveRecallVenue != null)
                    {
                        M_IQDATA_STORE recall = Decode<M_IQDATA_STORE>(frame);
                        ReceiveRecallVenue(recall.Action, recall.Number, recall.WorkgroupPath, recall.Scope, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_GETVENUETABLE:
                    if (info)
                    {
                        M_IQDATA_SETVENUETABLE table = Decode<M_IQDATA_SETVENUETABLE>(frame);
                        if (ReceiveGetVenueTableInfo != null)
                            ReceiveGetVenueTableInfo(table.Mappings, table.AsString, Dest, Src, Flags);
                    }
                    else if (ReceiveGetVenueTable != null)
                        ReceiveGetVenueTable(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_LOCATE:
                    if (ReceiveLocate != null)
                    {
                        M_IQDATA_LOCATE locate = Decode<M_IQDATA_LOCATE>(frame);
                        ReceiveLocate(locate.time, locate.Guid, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_RESET:
                    if (ReceiveReset != null)
                        ReceiveReset();
                    break;
                case METHODS.IQMSG_UNSUBSCRIBEEVENTLOG:
                    if (ReceiveUnsubscribeEventLog != null)
                        ReceiveUnsubscribeEventLog(Decode<M_IQDATA_UNSUBSCRIBEEVENTLOG>(frame).InterestMask, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_REQUESTEVENTLOG:
                    if (info)
                    {
                        if (ReceiveRequestEventLogInfo != null)
                            ReceiveRequestEventLogInfo(Decode<M_IQDATA_EVENTLOGSUBSCRIPTIONDATA>(frame).Events, Dest, Src, Flags);
                    }
                    else if (ReceiveRequestEventLog != null)
                        ReceiveRequestEventLog(Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_STARTFLASHSESSION:
                    if (ReceiveStartFlashSession != null)
                        ReceiveStartFlashSession(Decode<M_IQDATA_STARTFLASHSESSION>(frame).sw, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_ENDFLASHSESSION:
                    if (info)
                    {
                        if (ReceiveEndFlashSessionInfo != null)
                            ReceiveEndFlashSessionInfo(header, Decode<M_IQINFO_ENDFLASHSESSION>(frame).status);
                    }
                    else if (ReceiveEndFlashSession != null)
                        ReceiveEndFlashSession(Decode<M_IQDATA_ENDFLASHSESSION>(frame).crc, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_FLASHERASE:
                    if (ReceiveFlashErase != null)
                        ReceiveFlashErase(Decode<M_IQDATA_FLASHERASE>(frame).address, Dest, Src, Flags);
                    break;
                case METHODS.IQMSG_FLASHWRITE:
                    if (ReceiveFlashWrite != null)
                    {
                        M_IQDATA_FLASHWRITE write = Decode<M_IQDATA_FLASHWRITE>(frame);
                        ReceiveFlashWrite(write.address, write.blockData, Dest, Src, Flags);
                    }
                    break;
                case METHODS.IQMSG_CABLEDIAG:
                    if (info)
                    {
                        if (ReceiveCableDiagInfo != null)
                            ReceiveCableDiagInfo(frame);
                    }
                    else
                        DispatchCustom(frame);
                    break;
                default:
                    DispatchCustom(frame);
                    break;
            }
        }

        /// <summary>
        /// A message this class has no event of its own for: the extended-message hook first, then HandleCustomMessage
        /// with the message id and the frame's addresses, flags and payload.
        /// </summary>
        private void DispatchCustom(IQFRAME frame)
        {
            if (DeprecatedProcessExtendedMessages(frame, null) || HandleCustomMessage == null)
                return;
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["Dest"] = frame.Header.Dest;
            payload["Src"] = frame.Header.Src;
            payload["Flags"] = frame.Header.Flags;
            payload["Payload"] = frame.Payload;
            HandleCustomMessage(frame.Header.Method, payload);
        }

        #endregion
    }
}
