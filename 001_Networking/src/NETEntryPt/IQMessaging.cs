/*
 * Declares the receive side of a messaging class: delegate types and public events through which
 * decoded incoming messages are handed to subscribers. These cover discovery replies, network
 * info, hello and goodbye, reset, locate, bridging, and supervisory value set and get. Two
 * internal raise methods show the pattern: other code in the class calls them with the decoded
 * values and addresses, and they forward these synchronously to whatever handlers are attached.
 * The class also holds the dispatch thread, trace form, synchronizer and meter data state, and
 * exposes two counts for discovery queries and announces.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using System.Management;


namespace TELTANEX.VALRIBEX.Networking {
    public partial class IQMessaging    {
        #region Dispatch Thread and related

        private Thread _DispatchThread;

        #endregion

        // SDC Class Items
        private Router.GUIConnection _GUIConnection;

        public IQTrace _TraceForm;
        private bool _bNetworkTrace;
        private bool _bQuitting = false;
        /// <summary>
        /// Public ISynchronizeInvoke target; the raise methods below call their handlers directly
        /// and do not route through it.
        /// </summary>
        public ISynchronizeInvoke _Synchronizer;
        

        private int _meterSubscriptionRate;

        private MeterDataContainer _meterDataContainer;

        #region Discovery -- Received Messages

        /// <summary>
        /// One signature shared by all five discovery events, so a single handler method can
        /// subscribe to any of them. Dest and Src carry the message addresses and Flags its flag
        /// word.
        /// </summary>
        public delegate void ReceiveDiscoHandler(ushort Node, byte Cost, GUID_BLOCK_TYPE Guid, uint MaxMessageSize, byte NetworkID, IQNetAddress Dest, IQNetAddress Src, ushort Flags, INetInfo NetInfo);

        public event ReceiveDiscoHandler ReceiveDisco;


        public event ReceiveDiscoHandler ReceiveDiscoInfo;

        public event ReceiveDiscoHandler ReceiveDiscoFailSafe;

        public event ReceiveDiscoHandler ReceiveDiscoInfoFailSafe;

        
        

        public event ReceiveDiscoHandler ReceiveSetProxy;

        #endregion



        #region Network -- Received Messages

        /// <summary>
        /// Network info arrives as an untyped ArrayList, so handlers must cast each element
        /// themselves.
        /// </summary>
        public delegate void ReceiveGetNetworkInfoHandler(GUID_BLOCK_TYPE Guid, System.Collections.ArrayList NetworkInfoData, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveGetNetworkInfoHandler ReceiveGetNetworkInfo;

        public delegate void ReceiveGetNetworkInfoRequestHandler(GUID_BLOCK_TYPE Guid, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveGetNetworkInfoRequestHandler ReceiveGetNetworkInfoRequest;

        #endregion

        #region Router & Network -- Received Messages

        public delegate void ReceiveGoodbyeHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveGoodbyeHandler ReceiveGoodbye;

        /// <summary>
        /// Shared by the query, info and error hello events; the three differ only in which event
        /// is raised, not in the data passed.
        /// </summary>
        public delegate void ReceiveHelloHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags, ushort SessionNo, ushort FlagMask);

        public event ReceiveHelloHandler ReceiveHelloQuery;

        public event ReceiveHelloHandler ReceiveHelloInfo;

        public event ReceiveHelloHandler ReceiveHelloError;

        
        public delegate void ReceiveResetHandler();
        public event ReceiveResetHandler ReceiveReset;

        public delegate void ReceiveLocateHandler(ushort Time, GUID_BLOCK_TYPE Guid, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveLocateHandler ReceiveLocate;

        public delegate void ReceiveBridgingHandler(ushort Time, GUID_BLOCK_TYPE Guid, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveBridgingHandler ReceiveBridging;

        
        #endregion

        #region Supervisory Controls -- Received Messages

        public delegate void ReceiveMultiSvSetHandler(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveMultiSvSetHandler ReceiveMultiSvSet;
      
        /// <summary>
        /// Checks for subscribers first, so a message with no listener is silently dropped instead
        /// of throwing NullReferenceException. Handlers run synchronously on the calling thread,
        /// and an exception from one propagates back to the caller and skips any later handlers in
        /// the invocation list.
        /// </summary>
        internal void RaiseReceiveMultiSvSet(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags) {
            if (ReceiveMultiSvSet != null) {
                ReceiveMultiSvSet(SVs, Dest, Src, Flags);
            }
        }


        public delegate void ReceiveMultiObjectSvSetHandler(OBJ_SV_LIST[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveMultiObjectSvSetHandler ReceiveMultiObjectSvSet;
       
        /// <summary>
        /// Same forwarding as RaiseReceiveMultiSvSet, but for OBJ_SV_LIST entries. The array
        /// reference is passed as is, so every handler sees and can modify the caller's array.
        /// </summary>
        internal void RaiseReceiveMultiObjectSvSet(OBJ_SV_LIST[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags) {
            if (ReceiveMultiObjectSvSet != null) {
                ReceiveMultiObjectSvSet(SVs, Dest, Src, Flags);
            }
        }




        public delegate void ReceiveMultiSvSetPercentHandler(SV_DATA_PERCENT[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveMultiSvSetPercentHandler ReceiveMultiSvSetPercent;


        /// <summary>
        /// Get request events carry only ushort arrays, while the matching info replies carry full
        /// SV_DATA_VAL or SV_DATA_PERCENT values.
        /// </summary>
        public delegate void ReceiveMultiSvGetHandler(ushort[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveMultiSvGetHandler ReceiveMultiSvGet;


        public delegate void ReceiveMultiSvGetInfoHandler(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveMultiSvGetInfoHandler ReceiveMultiSvGetInfo;


        public delegate void ReceiveMultiSvGetPercentHandler(ushort[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveMultiSvGetPercentHandler ReceiveMultiSvGetPercent;


        public delegate void ReceiveMultiSvGetPercentInfoHandler(SV_DATA_PERCENT[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public event ReceiveMultiSvGetPercentInfoHandler ReceiveMultiSvGetPercentInfo;
        #endregion




        /// <summary>
        /// Plain pass-through to a backing field with no range check, so zero or negative counts
        /// are stored unchanged.
        /// </summary>
        public int DiscosQueriesToSend {
            get {
                return _discosQueriesToSend;
            }
            set {
                _discosQueriesToSend = value;
            }
        }
        public int DiscoAnnouncesToSend {
            get {
                return _discoAnnouncesToSend;
            }
            set {
                _discoAnnouncesToSend = value;
            }
        }


    }
}
