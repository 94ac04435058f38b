/*
 * Tracks the devices found on the network, keeping nodes that are still being brought up in a
 * detected dictionary and moving them to an online dictionary once their attributes have arrived.
 * Both dictionaries are keyed by node address and guarded by locking on the instance.
 * InitializeRouterAndMessaging must run first: it creates the Router and IQMessaging pair and
 * subscribes the handlers. Startup then opens serial, USB, Ethernet and proxy connections and
 * hooks keep-alive and adapter-change notifications. A router connection event creates a
 * DetectedNode and sends a Hello, and Hello or discovery replies lead to GetAttributes requests. A
 * GetAttributesInfo reply that supplies a class name and an admin password promotes the node and
 * raises NodeOnline, while Shutdown sends Goodbye to every node, closes all connections and raises
 * NodeOffline for the nodes that are left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Timers;
using System.Threading;
using System.Windows.Forms;
using System.IO;

using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Public methods and properties may be called while router and messaging handlers are running,
    /// so every read or write of the two node dictionaries and of the proxy failover state happens
    /// inside lock(this). The test-driver interface is served by ExecuteTestCmd and ListTestCmds at
    /// the end of the class.
    /// </summary>
    public class DiscoveryManager : ISupportTestDriver
    {
        // Private Data
        private static string ERROR_STRING_NETWORKCONFIG = "An error occurred while attempting to configure the networking preferences";
        /// <summary>
        /// InitNetworkConnections appends the failing port string to this text, so a busy port
        /// named COM3 produces a message ending in "The COM port that is busy is: COM3".
        /// </summary>
        private static string ERROR_STRING_OPENCOMPORT = "A serial COM port is currently unavailable.\r\nUse Tools/Options/Manage Network Connections to configure\r\nwhich serial COM ports " + TeltaNexStrings.APP_NAME + " should try to use.\r\nThe COM port that is busy is: ";
        private static string ERROR_STRING_OPENUSB20 = "Error opening USB";
        private static string ERROR_STRING_OPENTCP = "Error opening the following Ethernet Interface: ";
        private static string ERROR_STRING_OPENPROXYTCP = "Error opening the following Proxy Connection: ";
        /// <summary>
        /// A sentinel entry in NetworkPrefs.EthernetInfo, compared with a case-sensitive ==. When
        /// it is present, one listener is opened with no adapter address and every adapter that
        /// appears later is accepted, instead of matching adapters by their IP string.
        /// </summary>
        private static string G_ALL_ADAPTERS = "All Adapters";
        private static string ERROR_STRING_LOGIC = "Logic error";
        private static string ERROR_CLOSE_ALL_CONNECTIONS = "CloseAllConnections exception";

        /// <summary>
        /// The numeric values run from Success = 0 up to CloseAllConnectionsError = 7, with
        /// NetworkStartupStatusCount = 8. StatusString uses each value directly as an index, so new
        /// members must go before the count member and get a matching string.
        /// </summary>
        public enum NetworkStartupStatus : uint
        {
            Success = 0,
            Fail,
            OpenRS232ConnectionError,
            OpenUSB20ConnectionError,
            OpenTCPConnectionError,
            AttemptTCPProxyConnectionError,
            NetworkConfigError,
            CloseAllConnectionsError,

            NetworkStartupStatusCount
        }

        /// <summary>
        /// An immutable record of one failed startup step. Startup and InitNetworkConnections
        /// append these to the caller's list. Exception is null for logic errors such as a repeated
        /// Startup, and is set when a connection attempt threw or returned an exception.
        /// </summary>
        public class NetworkErrorInfo
        {
            private NetworkStartupStatus _status;
            private string _additionalInfo;
            private Exception _exception;

            public NetworkErrorInfo(NetworkStartupStatus status, string additionalInfo, Exception exception)
            {
                this._status = status;
                this._additionalInfo = additionalInfo;
                this._exception = exception;
            }

            public NetworkStartupStatus Status
            {
                get
                {
                    return this._status;
                }
            }

            public string StatusString
            {
                get
                {
                    // Each position matches the enum's numeric value, so status 4
                    // (OpenTCPConnectionError) yields "Ethernet Error" and status 2 yields the
                    // COM-port text. Adding an enum member before the count requires adding its
                    // string at the same position.
                    string[] NetworkStartupStatusStrings = { "Success", "Fail", "COM Port In Use By Another Program", "USB Connection Error", "Ethernet Error", "Proxy Connection Error", "Network Config Error", "Close All Connections Error" };

                    // The cast to uint makes the lower bound always true, so only the upper bound
                    // matters. Any value at or above NetworkStartupStatusCount, for example one
                    // produced by casting an arbitrary number to the enum, falls through to
                    // "Undefined".
                    if ((uint)this._status >= 0 && (uint)this._status < (uint)NetworkStartupStatus.NetworkStartupStatusCount)
                    {
                        return NetworkStartupStatusStrings[(uint)this._status];
                    }
                    else
                    {
                        return "Undefined";
                    }
                }
            }

            public string AdditionalInfo
            {
                get
                {
                    return this._additionalInfo;
                }
            }

            public Exception Exception
            {
                get
                {
                    return this._exception;
                }
            }
        }

        /// <summary>
        /// Object 0 is used as this application's source object in outgoing requests. Incoming
        /// GetAttributes and GetAttributesInfo messages are handled only when their object field
        /// equals it.
        /// </summary>
        public const uint _MY_OBJECT_ID = 0;
        /// <summary>
        /// Session numbers run from 1 to 0xFFFF. Zero is the "no session" value: the code checks
        /// for it after Sessions.GetLocalSessionNo and uses it as the unseeded state of
        /// _nextSessionNo.
        /// </summary>
        public const ushort MIN_SESSION_NO = 1;
        public const ushort MAX_SESSION_NO = 0xFFFF;

        private INetworkPreferences _networkPrefs;
        private IQueryDeviceInfo _queryDeviceInfo;

        /// <summary>
        /// Holds nodes that the router or a discovery reply reported but that have not yet
        /// delivered the attributes needed for promotion. An entry leaves this dictionary when it
        /// is promoted, when its connection goes inactive, or during Shutdown.
        /// _messaging_ReceiveGetAttributesInfo removes the detected copy if a node turns up in both
        /// dictionaries.
        /// </summary>
        private Dictionary<ushort, DetectedNode> _detectedNodeList = new Dictionary<ushort, DetectedNode>();
        /// <summary>
        /// Holds promoted nodes, keyed by node address. _router_NetworkNodeAddressChanged re-keys
        /// an entry here, and MessagingReceiveHelloQuery moves a node back to the detected
        /// dictionary when its session bounces.
        /// </summary>
        private Dictionary<ushort, OnlineNode> _onlineNodeList = new Dictionary<ushort, OnlineNode>();

        private Router _router;
        private IQMessaging _messaging;

        /// <summary>
        /// Set by Startup before connections open and cleared at the end of a successful Shutdown.
        /// IsNetworkingAvailable returns this flag, so while it is false every message and router
        /// handler returns early.
        /// </summary>
        private bool _networkingStarted;
        /// <summary>
        /// Reset by Startup and set by Shutdown just before Goodbyes go out. While it is true,
        /// SendStartSessionCommand sends no new Hello.
        /// </summary>
        private bool _isDisconnecting;

        /// <summary>
        /// Seeds only the first session number. It is also the lock object for GenerateSessionNo,
        /// which is kept separate from the instance lock.
        /// </summary>
        private Random _rand = new Random();
        /// <summary>
        /// Starts at 0, which GenerateSessionNo reads as "not yet seeded" and replaces with a
        /// random value.
        /// </summary>
        private ushort _nextSessionNo;

        /// <summary>
        /// Holds one slot per VLAN parsed from the proxy info, each slot being the position of the
        /// proxy endpoint currently in use in that VLAN. The array is rebuilt on every
        /// InitNetworkConnections and stays null when no proxy info is configured.
        /// </summary>
        private int[] _failoverProxyIndex; // used to track which Proxy we should use for the transport of IQNet Protocols.
        private ProxyInfoParser _proxyInfo; // these are the possible IP and port numbers that the user specified on the control panel.

        // Routing test -- output commands
        private string[] _supportedTests = { "ReaddressDevices" };

        /// <summary>
        /// Returns a new list copied under the lock, so the caller can iterate it while other
        /// handlers add or remove nodes. The OnlineNode objects themselves are shared, not copied.
        /// </summary>
        public List<OnlineNode> OnlineNodeList
        {
            get
            {
                List<OnlineNode> retVal;

                lock (this)
                {
                    retVal = new List<OnlineNode>(this._onlineNodeList.Values);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Like OnlineNodeList, a copy of the detected dictionary taken under the lock; later
        /// promotions or removals do not show up in it.
        /// </summary>
        public List<DetectedNode> DetectedNodeList
        {
            get
            {
                List<DetectedNode> retVal;

                lock (this)
                {
                    retVal = new List<DetectedNode>(this._detectedNodeList.Values);
                }

                return retVal;
            }
        }

        public INetworkPreferences NetworkPrefs
        {
            get
            {
                return (INetworkPreferences)_networkPrefs;
            }
            private set
            {
                this._networkPrefs = value;
            }
        }

        public Router Network
        {
            get
            {
                return this._router;
            }
        }
        public IQMessaging Messaging
        {
            get
            {
                return this._messaging;
            }
            private set
            {
                this._messaging = value;
            }
        }

        public bool NetworkingStarted
        {
            get
            {
                return this._networkingStarted;
            }
            private set
            {
                this._networkingStarted = value;
            }
        }

        public bool IsDisconnecting
        {
            get
            {
                return this._isDisconnecting;
            }
            private set
            {
                this._isDisconnecting = value;
            }
        }

        /// <summary>
        /// The setter turns 0 into MIN_SESSION_NO. This makes the post-increment in
        /// GenerateSessionNo wrap from 0xFFFF to 1 instead of 0: the ushort addition gives 0 and
        /// the setter stores 1.
        /// </summary>
        public ushort NextSessionNo
        {
            get
            {
                return this._nextSessionNo;
            }
            set
            {
                if (value == 0 || value > MAX_SESSION_NO)
                {
                    this._nextSessionNo = MIN_SESSION_NO;
                }
                else
                {
                    this._nextSessionNo = value;
                }
            }
        }

        //
        // Constructors and destructor
        //
        public DiscoveryManager(INetworkPreferences networkPrefs, IQueryDeviceInfo queryDeviceInfo)
        {
            // The constructor only stores the collaborators. Router and messaging are created
            // later by CreateJustMessagingAndRouter or InitializeRouterAndMessaging, and one of
            // these must run before Startup, which calls _messaging.Start.
            this._networkPrefs = networkPrefs;
            this._queryDeviceInfo = queryDeviceInfo;
        }

        /// <summary>
        /// Creates whichever of the router and messaging objects is still missing, but subscribes
        /// no handlers, so no discovery, Hello or attribute messages are processed afterwards. Any
        /// exception is logged and reported as false; objects created before the failure are kept.
        /// </summary>
        public bool CreateJustMessagingAndRouter(System.ComponentModel.ISynchronizeInvoke syncObject)
        {
            try
            {
                if (_router == null)
                {
                    _router = new Router(null);
                }

                if (_messaging == null)
                {
                    // Messaging is built on a GUI connection opened on the router with the
                    // application's node address and GUID bytes. This is why the router has to
                    // exist first.
                    _messaging = new IQMessaging(syncObject, _router.OpenGUIConnection(NetworkPrefs.AppIQNetAddrInfo, NetworkPrefs.AppGuid.ToByteArray()), null);
                }
            }
            catch (Exception ex)
            {
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, ERROR_STRING_LOGIC + " in CreateJustMessagingAndRouter, exception occurred.", ex.Message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates any missing router or messaging object and subscribes this class's handlers to
        /// both. The Add methods subscribe without checking for an earlier subscription, so this
        /// should run once for each Shutdown, which removes one set of subscriptions.
        /// </summary>
        public bool InitializeRouterAndMessaging(System.ComponentModel.ISynchronizeInvoke syncObject)
        {
            try
            {
                // Don't re-init if it's already done...
                if (this._router == null)
                {
                    this._router = new Router(null);
                }

                // Router handlers are added before messaging is created, so connection events
                // raised while the GUI connection opens are already routed here.
                // IsNetworkingAvailable still ignores them until Startup sets the started flag.
                this.AddRouterDelegates();

                if (this._messaging == null)
                {
                    this._messaging = new IQMessaging(syncObject, _router.OpenGUIConnection(this.NetworkPrefs.AppIQNetAddrInfo, this.NetworkPrefs.AppGuid.ToByteArray()), null);
                }

                this.AddMessagingDelegates();

                // AdapterInfo holds the sync object in a static field. It is therefore shared by
                // every instance of this class, and the most recent call sets it.
                AdapterInfo._Synchronizer = syncObject;
            }
            catch (Exception ex)
            {
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, ERROR_STRING_LOGIC + " in InitializeRouterAndMessaging, exception occurred.", ex.Message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes every connection on the router but leaves the router, the messaging object, the
        /// subscriptions and both node dictionaries untouched.
        /// </summary>
        public void CleanupRouterAndMessaging()
        {
            // If we used an existing router, this call would close the other router's connections too!
            if (this._router != null)
            {
                this._router.CloseAllConnections();
            }
        }

        /// <summary>
        /// Returns false and fills networkErrorList with one entry per failure. A false result
        /// caused by a failed connection still leaves networking started, so Shutdown is needed
        /// before Startup can run again. A null _messaging makes Start throw, which is reported as
        /// a single Fail entry.
        /// </summary>
        public bool Startup(ref List<NetworkErrorInfo> networkErrorList)
        {
            this.IsDisconnecting = false;
            bool retVal = false;
            // The ref parameter is always replaced with a fresh list, so any list the caller
            // passed in is discarded.
            networkErrorList = new List<NetworkErrorInfo>();

            // A second Startup without a Shutdown in between is refused with a Fail entry, and
            // nothing is reopened.
            if (this.NetworkingStarted)
            {
                networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.Fail,
                                    ERROR_STRING_LOGIC + " in Startup, Networking already started.", null));
                return false;
            }

            try
            {
                this._messaging.Start(this._networkPrefs.MeterSubscriptionRate);
                // The flag is set before connections open so that router events raised during
                // InitNetworkConnections pass IsNetworkingAvailable and create detected nodes
                // immediately.
                this.NetworkingStarted = true;
                retVal = this.InitNetworkConnections(ref networkErrorList);
                // The keep-alive handler is attached only to the IQTCP connections that exist at
                // this moment. Connections opened afterwards, for example by AdapterListChanged or
                // proxy failover, are not included.
                AttachDetachKeepAliveSent(true);
                AdapterInfo.AdapterListChanged += new AdapterInfo.AdapterListChangedHandler(AdapterListChanged);
                AdapterInfo.StartAdapterListChangedThread();
            }
            catch (Exception ex)
            {
                networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.Fail,
                        ERROR_STRING_LOGIC + " in Startup, exception occurred.", ex));
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Walks the router's connection list and adds or removes proto_KeepAliveSent on every
        /// IQTCP protocol. Removing works with a newly built delegate because delegate equality
        /// compares the target and the method.
        /// </summary>
        private void AttachDetachKeepAliveSent(bool attach)
        {
            foreach (ConnectionItem ci in _router._Connections)
            {
                if (ci != null && ci.isProtocolIQTCP)
                {
                    IQTCP p = ci._Protocol as IQTCP;
                    if (p != null)
                    {
                        if (attach)
                        {
                            p.KeepAliveSent +=new TELTANEX.VALRIBEX.Networking.Protocol.DuplicateConnectionDetectedHandler(proto_KeepAliveSent);
                        }
                        else
                        {
                            p.KeepAliveSent -= new TELTANEX.VALRIBEX.Networking.Protocol.DuplicateConnectionDetectedHandler(proto_KeepAliveSent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs when a keep-alive goes out to a node that is not online. A detected node without a
        /// class name gets a throttled attributes request. An unknown node, or a detected node that
        /// already has a class name, gets a Goodbye instead. Online nodes are ignored.
        /// </summary>
        private void proto_KeepAliveSent(ushort nodeId)
        {
            if (!this.IsNetworkingAvailable("proto_KeepAliveSent"))
            {
                return;
            }

            lock (this)
            {
                // Check if it's on either list.
                if (!this._onlineNodeList.ContainsKey(nodeId))
                {
                    DetectedNode node = this.GetDetectedNode(nodeId);
                    if (node != null)
                    {
                        // It's on our detected nodes list so try to get it's attributes. (might be the SD remote screen protocol)
                        if (node.LastSentGetAttributes.AddSeconds(5) > System.DateTime.Now)
                        {
                            // Don't flood the Node here. We should only want to be sending these attributes every 5 seconds.
                            return;
                        }
                        else if (String.IsNullOrEmpty(node.ClassName))
                        {
                            // We didn't get a response to our Hello so send attributes to see if device supports DevConnect API.
                            RenriRa.Log(nodeId, TeltaNexEventLog.logType.ERROR, TeltaNexEventLog.logCategory.APPLICATION, TeltaNexEventLog.logPriority.NORMAL,
                                    System.DateTime.Now, "DiscoveryManager", "No response to Hello. Attempting to connect.");
                            SendStartupGetAttrProtocol(nodeId, node);
                            return;
                        }
                    }

                    // KeepAlive was sent but we don't have the node on our detected or online list.
                    RenriRa.Log(nodeId, TeltaNexEventLog.logType.ERROR, TeltaNexEventLog.logCategory.APPLICATION, TeltaNexEventLog.logPriority.NORMAL,
                           System.DateTime.Now, "DiscoveryManager", "KeepAlive sent to a device that has gone offline. Attempting to reconnect.");
                    // The Goodbye is addressed by node id only, and the node is not added to
                    // either dictionary.
                    this._messaging.SendGoodbye(new IQNetAddress(nodeId));
                }
            }
        }

        /// <summary>
        /// Opens every configured connection and records each failure in networkErrorList without
        /// stopping. It returns true only when no step failed. An exception outside the
        /// per-connection try blocks closes every connection opened so far.
        /// </summary>
        private bool InitNetworkConnections(ref List<NetworkErrorInfo> networkErrorList)
        {
            if (this._router == null || networkErrorList == null)
            {
                networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.Fail,
                    ERROR_STRING_LOGIC + " in InitNetworkConnections, networking already initialized.", null));
                return false;
            }
            bool retVal = true;
            // Startup passes a list it has just created, so this clear only removes entries when
            // the method is reached with a list that is already filled.
            networkErrorList.Clear();

            // Initialize static route list
            string path = System.IO.Path.Combine(Application.CommonAppDataPath, "StaticRoutes.txt");
            // Static routes are loaded from StaticRoutes.txt under the common application data
            // folder before any connection opens. Shutdown clears the same collection.
            StaticRouteCollection.GetInstance().ReadFile(path);

            try
            {
                // While this static flag is set, serial and USB connections are skipped entirely
                // and only Ethernet and proxy connections are attempted.
                if (!RefactorStatics.SecondSAAttachingToHiQnetListener)
                {
                    foreach (string comString in this._networkPrefs.ComPortInfo)
                    {
                        try
                        {
                            // Each configured COM port is opened at a fixed 57600 baud inside its
                            // own try block, so one busy port adds an entry and the loop goes on
                            // to the next port.
                            this._router.OpenRS232Connection(comString, 57600, this._networkPrefs.AppIQNetAddrInfo, this._networkPrefs.AppGuid.ToByteArray());
                        }
                        catch (Exception ex)
                        {
                            networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.OpenRS232ConnectionError, ERROR_STRING_OPENCOMPORT + comString, ex));
                            retVal = false;
                        }
                    }

                    try
                    {
                        // A single USB connection is attempted, using the vendor, product and
                        // version numbers from the preferences.
                        this._router.OpenUSB20Connection(this._networkPrefs.USB20VendorID, this._networkPrefs.USB20ProductID,
                            this._networkPrefs.USB20VersionNumber, this._networkPrefs.AppIQNetAddrInfo,
                            this._networkPrefs.AppGuid.ToByteArray());
                    }
                    catch (Exception ex)
                    {
                        networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.OpenUSB20ConnectionError, ERROR_STRING_OPENUSB20, ex));
                        retVal = false;
                    }
                }

                // A null EthernetInfo skips TCP completely. An empty list runs both loops without
                // opening anything.
                if (this._networkPrefs.EthernetInfo != null)
                {
                    bool allAdaptersSelected = false;
                    // First pass: OpenTCPConnection may return an exception instead of throwing
                    // it, so both paths are collected into ex and treated the same. One combined
                    // error stands for any adapter that failed.
                    foreach (string ethernetString in this._networkPrefs.EthernetInfo)
                    {
                        if (ethernetString == G_ALL_ADAPTERS)
                        {
                            allAdaptersSelected = true;
                            Exception ex = null;
                            try
                            {
                                // The configured timeout is multiplied by 1000 before it is passed
                                // on, so a setting of 5 becomes 5000.
                                ex = this._router.OpenTCPConnection((ushort)IQTCP.defaultPort, this._networkPrefs.AppIQNetAddrInfo, this._networkPrefs.UseHiQnetListener,
                                                                    this._networkPrefs.ConnectionTimeout * 1000, this._networkPrefs.AppGuid.ToByteArray());
                            }
                            catch (Exception generalEx)
                            {
                                ex = generalEx;
                            }

                            if (ex != null)
                            {
                                retVal = false;
                                networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.OpenTCPConnectionError,
                                    "The \"All Adapters\" option was chosen but at least one adapter failed to initialize.\r\nSee event log for details.", ex));
                            }
                        }
                    }

                    // Second pass, used only when the sentinel is absent: each entry is passed as
                    // an adapter address and gets its own listener and its own error entry naming
                    // that address.
                    if (!allAdaptersSelected)
                    {
                        foreach (string ethernetString in this._networkPrefs.EthernetInfo)
                        {
                            Exception ex = null;
                            try
                            {
                                ex = this._router.OpenTCPConnection(ethernetString, (ushort)IQTCP.defaultPort, this._networkPrefs.AppIQNetAddrInfo, this._networkPrefs.UseHiQnetListener,
                                                                     this._networkPrefs.ConnectionTimeout * 1000, this._networkPrefs.AppGuid.ToByteArray());
                            }
                            catch (Exception generalEx)
                            {
                                ex = generalEx;
                            }

                            if (ex != null)
                            {
                                retVal = false;
                                networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.OpenTCPConnectionError,
                                    ERROR_STRING_OPENTCP + ethernetString, ex));
                            }
                        }
                    }
                }

                // The proxy fields are replaced under the instance lock because
                // _router_ProxyConnectionFailed reads them under the same lock to choose the next
                // proxy.
                lock (this)
                {
                    // Both fields are cleared first, so a configuration without proxies leaves
                    // nothing from an earlier start for failover to act on.
                    _proxyInfo = null;
                    _failoverProxyIndex = null;

                    if (this._networkPrefs.ProxyInfo != null)
                    {
                        _proxyInfo = new ProxyInfoParser();
                        string parseResults;
                        // Parse problems are only logged. The endpoints that did parse are still
                        // used.
                        _proxyInfo.ParseProxyInfo(this._networkPrefs.ProxyInfo, out parseResults);

                        if (!string.IsNullOrEmpty(parseResults))
                        {
                            RenriRa.Log(0, TeltaNexEventLog.logType.ERROR, TeltaNexEventLog.logCategory.APPLICATION, TeltaNexEventLog.logPriority.NORMAL,
                                    DateTime.Now, "Invalid Proxy Info", "There was a problem with a Proxy IP Address. Please visit the Network Options screen."
                                    + Environment.NewLine + parseResults);
                        }

                        // Every VLAN starts at slot 0, matching the endpoint at index 0 that the
                        // loop below tries first. _router_ProxyConnectionFailed compares failures
                        // against the endpoint at the current slot.
                        _failoverProxyIndex = new int[_proxyInfo.VLANCount];

                        // Try connecting through each Proxy.
                        for (int I = 0; I < _proxyInfo.VLANCount; I++)
                        {
                            IPEndPoint proxyEndpoint = _proxyInfo.ProxyEndpoint(I, 0);
                            // Endpoints whose address is IPAddress.None are not dialled, and
                            // failover skips them in the same way.
                            if (!proxyEndpoint.Address.Equals(IPAddress.None))
                            {
                                string proxyIP = proxyEndpoint.Address.ToString();
                                ushort port = (ushort)proxyEndpoint.Port;

                                try
                                {
                                    // An exception thrown here only adds an error entry. A failure
                                    // reported later through ProxyConnectionFailed is what moves a
                                    // VLAN on to its next proxy.
                                    this._router.AttemptTCPProxyConnection((ushort)IQTCP.defaultPort, this._networkPrefs.AppIQNetAddrInfo, proxyIP,
                                            port, false, this._networkPrefs.ConnectionTimeout * 1000, this._networkPrefs.AppGuid.ToByteArray());
                                }
                                catch (Exception ex)
                                {
                                        networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.AttemptTCPProxyConnectionError,
                                            ERROR_STRING_OPENPROXYTCP + proxyIP + ":" + port.ToString(), ex));
                                    retVal = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the individual try blocks, such as one from parsing
                // proxy info or from the prefs, closes everything the router had open. The result
                // is then always false.
                networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.NetworkConfigError, ERROR_STRING_NETWORKCONFIG, ex));
                retVal = false;
                if (this._router != null)
                {
                    try
                    {
                        this._router.CloseAllConnections();
                    }
                    catch (Exception)
                    {
                        networkErrorList.Add(new NetworkErrorInfo(NetworkStartupStatus.CloseAllConnectionsError, ERROR_CLOSE_ALL_CONNECTIONS, ex));
                        retVal = false;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs when the system adapter list changes. For each TCP/IP interface that has a real
        /// address and no open IQTCP connection, it opens a listener if that adapter was selected,
        /// or if "All Adapters" was. Failures are only logged. Removed adapters are not handled
        /// here.
        /// </summary>
        private void AdapterListChanged()
        {
            // While networking is not set up, or no Ethernet selection exists, adapter changes are
            // ignored.
            if (this._router == null || this._messaging == null || this._networkPrefs.EthernetInfo == null)
            {
                return;
            }
            
            bool allAdaptersSelected = false;
            foreach (string ethernetString in this._networkPrefs.EthernetInfo)
            {
                if (ethernetString == G_ALL_ADAPTERS)
                {
                    allAdaptersSelected = true;
                }
            }

            foreach (NetworkInfoInterfaceData ni in Router.GetNetworkInterfaceData())
            {
                TCPIPNetworkInfo tcpipInfo = ni.NetInfo as TCPIPNetworkInfo;
                // Interfaces reporting IPAddress.Any have no usable address yet and are skipped.
                // They are reconsidered on a later change notification.
                if (tcpipInfo != null && !tcpipInfo.IPAddr.Equals(IPAddress.Any))
                {
                    bool isOpen = false;
                    // The router's connection list is locked while it is scanned. An adapter
                    // counts as open when an IQTCP connection's adapterIPAddress string equals
                    // this interface's address string.
                    lock (this._router._Connections)
                    {
                        foreach (ConnectionItem conn in this._router._Connections)
                        {
                            if (conn != null && conn.isProtocolIQTCP && conn.adapterIPAddress == tcpipInfo.IPAddr.ToString())
                            {
                                isOpen = true;
                                break;
                            }
                        }
                    }

                    if (isOpen)
                    {
                        continue;
                    }

                    // With "All Adapters" selected, every unopened adapter qualifies. Otherwise
                    // its address string must exactly equal one EthernetInfo entry.
                    bool foundAdapter = allAdaptersSelected;
                    if (!foundAdapter)
                    {
                        foreach (string ethernetString in this._networkPrefs.EthernetInfo)
                        {
                            if (ethernetString == tcpipInfo.IPAddr.ToString())
                            {
                                foundAdapter = true;
                            }
                        }
                    }

                    if (foundAdapter)
                    {
                        Exception ex = null;
                        try
                        {
                            ex = this._router.OpenTCPConnection(tcpipInfo.IPAddr.ToString(), (ushort)IQTCP.defaultPort, this._networkPrefs.AppIQNetAddrInfo,
                                this._networkPrefs.UseHiQnetListener, this._networkPrefs.ConnectionTimeout * 1000, this._networkPrefs.AppGuid.ToByteArray());
                        }
                        catch (Exception err)
                        {
                            ex = err;
                        }

                        if (ex != null)
                        {
                            RenriRa.Log(0, TeltaNexEventLog.logType.ERROR, TeltaNexEventLog.logCategory.APPLICATION, TeltaNexEventLog.logPriority.NORMAL,
                               DateTime.Now, "AdapterListChanged", ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false and does nothing if networking never started or either object is missing.
        /// Otherwise it tears down in a fixed order: notifications off, Goodbyes, pause, messaging
        /// stop, connections closed, then offline events and cleared lists. If an exception
        /// escapes, the started flag stays true.
        /// </summary>
        public bool Shutdown()
        {
            if (this._router == null || this._messaging == null || !this.NetworkingStarted)
            {
                return false;
            }

            bool retVal = true;

            try
            {
                AttachDetachKeepAliveSent(false);
                // The adapter-change thread is stopped before its handler is removed, so no new
                // TCP listener can open while connections are being closed.
                AdapterInfo.StopAdapterListChangedThread();
                AdapterInfo.AdapterListChanged -= new AdapterInfo.AdapterListChangedHandler(AdapterListChanged);
                
                lock (this)
                {
                    // The disconnecting flag is set under the lock, before any Goodbye, so no
                    // session start for a new node can begin while nodes are being told the
                    // application is leaving.
                    this.IsDisconnecting = true;

                    // Notify Console of Node Offline
                    foreach (KeyValuePair<ushort, DetectedNode> kvp in this._detectedNodeList)
                    {
                        this._messaging.SendGoodbye(new IQNetAddress(kvp.Value.NodeAddress));
                    }

                    foreach (KeyValuePair<ushort, OnlineNode> kvp in this._onlineNodeList)
                    {
                        this._messaging.SendGoodbye(new IQNetAddress(kvp.Value.NodeAddress));
                    }

                }

                // Well, we can't be sure, but give it a half second - otherwise, we disconnect right away...
                System.Threading.Thread.Sleep(500);

                // Shut down messaging...
                this._messaging.Stop();

                // Messaging handlers are removed only after Stop, and router handlers only after
                // CloseAllConnections.
                SubtractMessagingDelegates();

                // Close the network connections...
                this._router.CloseAllConnections();

                SubtractRouterDelegates();

                // Make any remaining NodeOffline callbacks...
                lock (this)
                {
                    // If we've disconnected from ourselves, then UI won't get the backoff session's goodbye events.  So, 
                    // cause the UI to hit all it's backout code...

                    if (this.NodeOffline != null)
                    {
                        // Only online nodes get NodeOffline here; detected nodes are simply
                        // dropped. A handler that throws is logged by node name and makes the
                        // result false, and the remaining nodes are still notified.
                        foreach (KeyValuePair<ushort, OnlineNode> kvp in this._onlineNodeList)
                        {
                            try
                            {
                                this.NodeOffline(kvp.Value);
                            }
                            catch (Exception ex)
                            {
                                retVal = false;
                                // Log it
                                RenriRa.Log(kvp.Value.NodeAddress, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                                    DateTime.Now, "Shutdown().NodeOffline", kvp.Value.Name + ": " + ex.Message);

                            }
                        }
                    }


                    // The lists are cleared only after all handlers ran. Because Monitor locks are
                    // reentrant, a handler on this thread can still call GetOnlineNode while the
                    // lock is held, but other threads wait until the loop ends.
                    this._detectedNodeList.Clear();
                    this._onlineNodeList.Clear();

                }
                StaticRouteCollection.GetInstance().Clear();

                this.NetworkingStarted = false;
            }
            catch (Exception ex)
            {
                retVal = false;
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "Shutdown", ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Looks only in the online dictionary; a node still being brought up returns null.
        /// </summary>
        public OnlineNode GetOnlineNode(ushort nodeID)
        {
            lock (this)
            {
                OnlineNode node = null;

                if (this._onlineNodeList.TryGetValue(nodeID, out node))
                    return node;
            }

            return null;
        }

        /// <summary>
        /// Returns false when the address is null or already used by an online TCP or AVB node.
        /// Detected nodes and nodes on other network types are not checked. The search runs over a
        /// snapshot, so a node promoted meanwhile may be missed.
        /// </summary>
        public bool IsAddressAvailable(IPAddress ipAddress)
        {
            if (ipAddress == null) 
                return false;

            foreach (OnlineNode node in this.OnlineNodeList)
            {
                if (node != null && node.NetInfo != null)
                {
                    if (node.NetInfo.netType == Router.NET_TYPE_TCP || node.NetInfo.netType == Router.NET_TYPE_ETHERNET_AVB)
                    {
                        // The cast relies on both TCP and AVB nodes carrying a TCPIPNetworkInfo;
                        // ReaddressDevice stores an AVBNetworkInfo in a TCPIPNetworkInfo variable,
                        // so the AVB type derives from it.
                        if (ipAddress.Equals(((TCPIPNetworkInfo)node.NetInfo).IPAddr))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// AVB nodes count as TCP here, because both carry IP settings.
        /// </summary>
        public bool IsTcp(ushort nodeID)
        {
            OnlineNode onlineNode = this.GetOnlineNode(nodeID);

            return onlineNode != null && onlineNode.NetInfo != null &&
                (onlineNode.NetInfo.netType == Router.NET_TYPE_TCP || onlineNode.NetInfo.netType == Router.NET_TYPE_ETHERNET_AVB);
        }

        /// <summary>
        /// Returns null for unknown nodes and for nodes that are not on TCP or AVB. The subnet-mask
        /// and gateway getters below follow the same pattern.
        /// </summary>
        public IPAddress GetIPAddress(ushort nodeID)
        {
            OnlineNode onlineNode = this.GetOnlineNode(nodeID);

            if (this.IsTcp(nodeID))
                return ((TCPIPNetworkInfo)onlineNode.NetInfo).IPAddr;

            return null;
        }

        public IPAddress GetSubnetMask(ushort nodeID)
        {
            OnlineNode onlineNode = this.GetOnlineNode(nodeID);

            if (this.IsTcp(nodeID))
                return ((TCPIPNetworkInfo)onlineNode.NetInfo).SubnetMask;

            return null;
        }

        public IPAddress GetGateway(ushort nodeID)
        {
            OnlineNode onlineNode = this.GetOnlineNode(nodeID);

            if (this.IsTcp(nodeID))
                return ((TCPIPNetworkInfo)onlineNode.NetInfo).Gateway;

            return null;
        }

        /// <summary>
        /// Returns false both for DHCP being off and for a node that is unknown or not on TCP, so
        /// callers cannot tell these cases apart from the result.
        /// </summary>
        public bool GetDHCP(ushort nodeID)
        {
            OnlineNode onlineNode = this.GetOnlineNode(nodeID);

            return this.IsTcp(nodeID) && ((TCPIPNetworkInfo)onlineNode.NetInfo).UseDHCP;
        }

        /// <summary>
        /// Looks only in the detected dictionary, under the instance lock.
        /// </summary>
        private DetectedNode GetDetectedNode(ushort nodeID)
        {
            lock (this)
            {
                DetectedNode node = null;
                if (this._detectedNodeList.TryGetValue(nodeID, out node))
                    return node;

            }

            return null;
        }

        /// <summary>
        /// Rewrites only the online node's NodeAddress property. Unlike
        /// _router_NetworkNodeAddressChanged, it does not re-key the dictionary, so the entry is
        /// still found under the old address. Nothing happens for nodes that are not online.
        /// </summary>
        public void ChangeNodeAddress(ushort nodeAddressOld, ushort nodeAddressNew)
        {
            try
            {
                bool success = false;
                lock (this)
                {
                    OnlineNode node = null;
                    if (this._onlineNodeList.TryGetValue(nodeAddressOld, out node))
                    {
                        node.NodeAddress = nodeAddressNew;
                        success = true;
                    }
                }
                // AddressChanged is raised outside the lock and only when the node was found. A
                // handler exception is caught and logged.
                if (success && this.AddressChanged != null)
                {
                    this.AddressChanged(nodeAddressOld, nodeAddressNew);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "ChangeNodeAddress", ex.Message);

            }
        }

        /// <summary>
        /// Asks an online TCP or AVB node to take a new node address by sending SetAddress to its
        /// current address. Returns false when the addresses are equal or the node is not online.
        /// It returns true for any online node, even one whose network type matches no case and to
        /// which nothing is sent.
        /// </summary>
        public bool ReaddressDevice(ushort nodeAddressOld, ushort nodeAddressNew)
        {
            if (nodeAddressOld == nodeAddressNew)
            {
                return false;
            }

            OnlineNode onlineNode = this.GetOnlineNode(nodeAddressOld);

            if (onlineNode != null)
            {
                // When readdressing the master, MessagingReceiveHelloQuery doesn't get the destination node so we have
                // to be talking to the default object on the master to get this.
                IQNetAddress dest = new IQNetAddress(this._messaging.MyNode, DiscoveryManager._MY_OBJECT_ID);

                if (onlineNode.NetInfo != null)
                {
                    switch ((NETWORK_ID)onlineNode.NetInfo.netType)
                    {
                        case NETWORK_ID.NETID_TCP:
                        case NETWORK_ID.NETID_ETHERNET_AVB:
                            {
                                // SetAddress carries the node's GUID, the new address, the network
                                // type and the current net info unchanged, and is sent with the
                                // guaranteed flag.
                                this._messaging.SendSetAddress(onlineNode.Guid.Guid, nodeAddressNew, (NETWORK_ID)onlineNode.NetInfo.netType, onlineNode.NetInfo, new IQNetAddress(onlineNode.NodeAddress), dest, FLAGS.IQMSGFLAG_GUARANTEED);
                                break;
                            }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Convenience overload that requests a static, non-DHCP configuration.
        /// </summary>
        public bool ReaddressDevice(ushort nodeAddressOld, IPAddress newIPAddress, IPAddress newSubnetMask, IPAddress newGateway)
        {
            return ReaddressDevice(nodeAddressOld, newIPAddress, newSubnetMask, newGateway, false);
        }

        /// <summary>
        /// Changes a node's IP settings while keeping its node address and MAC address. Returns
        /// false when nothing differs from the node's current settings, or when the node is not
        /// online with TCP/IP net info.
        /// </summary>
        public bool ReaddressDevice(ushort nodeAddressOld, IPAddress newIPAddress, IPAddress newSubnetMask, IPAddress newGateway, bool useDHCP)
        {
            if (!this.IsSomethingChanged(nodeAddressOld, newIPAddress, newSubnetMask, newGateway, useDHCP))
            {
                return false;
            }

            bool retVal = false;
            OnlineNode onlineNode = this.GetOnlineNode(nodeAddressOld);

            if (onlineNode != null && onlineNode.NetInfo is TCPIPNetworkInfo)
            {
                TCPIPNetworkInfo netInfo = (TCPIPNetworkInfo)onlineNode.NetInfo;

                // NETID_TCP nodes get a plain TCPIPNetworkInfo, and any other TCP/IP-derived type,
                // such as AVB, gets an AVBNetworkInfo built with the same MAC and new settings.
                TCPIPNetworkInfo setAddressNetInfo = netInfo.netType == (byte)NETWORK_ID.NETID_TCP
                    ? new TCPIPNetworkInfo(netInfo.MacAddr, useDHCP, newIPAddress, newSubnetMask, newGateway)
                    : new AVBNetworkInfo(netInfo.MacAddr, useDHCP, newIPAddress, newSubnetMask, newGateway, 0);

                IQNetAddress dest = new IQNetAddress(this._messaging.MyNode, DiscoveryManager._MY_OBJECT_ID);
                this._messaging.SendSetAddress(onlineNode.Guid.Guid, nodeAddressOld, (NETWORK_ID)setAddressNetInfo.netType, setAddressNetInfo, new IQNetAddress(onlineNode.NodeAddress), dest, FLAGS.IQMSGFLAG_GUARANTEED);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Reports a change unless the IP, mask and gateway are all non-null and equal to the new
        /// values and the DHCP flag matches. Example: same IP and mask but a different gateway
        /// returns true. For an unknown or non-TCP node all old values are null, so it returns
        /// true.
        /// </summary>
        private bool IsSomethingChanged(ushort nodeAddressOld, IPAddress newIPAddress, IPAddress newSubnetMask, IPAddress newGateway, bool useDHCP)
        {
            IPAddress oldIP = this.GetIPAddress(nodeAddressOld);
            IPAddress oldMask = this.GetSubnetMask(nodeAddressOld);
            IPAddress oldGateway = this.GetGateway(nodeAddressOld);
            bool oldDHCP = this.GetDHCP(nodeAddressOld);

            if (oldIP != null && oldIP.Equals(newIPAddress) && oldMask != null && oldMask.Equals(newSubnetMask) && oldGateway != null && oldGateway.Equals(newGateway) && oldDHCP == useDHCP)
            {
                // Nothing changed so we don't need to bother readressing
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores the given array reference on the online node, so later changes to the caller's
        /// array are visible through the node. AdminPasswordChanged fires outside the lock only if
        /// the node was found.
        /// </summary>
        public void ChangeAdminPassword(ushort nodeAddress, byte[] adminPassword)
        {
            try
            {
                bool success = false;
                lock (this)
                {
                    OnlineNode node = null;
                    if (this._onlineNodeList.TryGetValue(nodeAddress, out node))
                    {
                        node.AdminPassword = adminPassword;
                        success = true;
                    }
                }
                if (success && this.AdminPasswordChanged != null)
                {
                    this.AdminPasswordChanged(nodeAddress, adminPassword);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "ChangeAdminPassword", ex.Message);

            }
        }

        /// <summary>
        /// Same pattern as ChangeAdminPassword: the online node's Name is updated under the lock,
        /// and NameChanged is raised afterwards. Exceptions from the handler are logged, not
        /// rethrown.
        /// </summary>
        public void ChangeName(ushort nodeAddress, string name)
        {
            try
            {
                bool success = false;
                lock (this)
                {
                    OnlineNode node = null;
                    if (this._onlineNodeList.TryGetValue(nodeAddress, out node))
                    {
                        node.Name = name;
                        success = true;
                    }
                }
                if (success && this.NameChanged != null)
                {
                    this.NameChanged(nodeAddress, name);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "ChangeName", ex.Message);
            }
        }

        /// <summary>
        /// Stores the config-state bytes on the online node and raises ConfigStateChanged only when
        /// the node exists.
        /// </summary>
        public void ChangeConfigState(ushort nodeAddress, byte[] configState)
        {
            try
            {
                bool success = false;
                lock (this)
                {
                    OnlineNode node = null;
                    if (this._onlineNodeList.TryGetValue(nodeAddress, out node))
                    {
                        node.ConfigState = configState;
                        success = true;
                    }
                }
                if (success && this.ConfigStateChanged != null)
                {
                    this.ConfigStateChanged(nodeAddress, configState);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "ChangeConfigState", ex.Message);
            }
        }

        /// <summary>
        /// Updates the online node's device state and raises DeviceStateChanged outside the lock.
        /// Detected nodes are not touched.
        /// </summary>
        public void ChangeDeviceState(ushort nodeAddress, Node.enDeviceState deviceState)
        {
            try
            {
                bool success = false;
                lock (this)
                {
                    OnlineNode node = null;
                    if (this._onlineNodeList.TryGetValue(nodeAddress, out node))
                    {
                        node.DeviceState = deviceState;
                        success = true;
                    }
                }
                if (success && this.DeviceStateChanged != null)
                {
                    this.DeviceStateChanged(nodeAddress, deviceState);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "ChangeDeviceState", ex.Message);
            }
        }

        /// <summary>
        /// Raised when a detected node is promoted in _messaging_ReceiveGetAttributesInfo, after it
        /// has been added to the online dictionary.
        /// </summary>
        public event NodeOnlineOfflineHandler NodeOnline;

        /// <summary>
        /// Raised when an online node's connection goes inactive, when its session bounces in
        /// MessagingReceiveHelloQuery, and for every remaining online node during Shutdown.
        /// </summary>
        public event NodeOnlineOfflineHandler NodeOffline;

        /// <summary>
        /// Raised from _router_NetworkConnectionInactive for a node that was still only detected
        /// when its connection dropped.
        /// </summary>
        public event NodeDetectedHandler NodeDiscoveryTimeout;

        public event NameChangedHandler NameChanged;

        /// <summary>
        /// Raised for online nodes when incoming venue-data attributes change the stored VenueData,
        /// or when a node of an Array container type reports venue data even though it is
        /// unchanged.
        /// </summary>
        public event VenueDataChangedHandler VenueDataChanged;

        public event NodeAddressChangedHandler AddressChanged;

        public event AdminPassordChangedHandler AdminPasswordChanged;

        public delegate void NodeAddressConflictHandler(ushort nodeAddress);

        /// <summary>
        /// Passes router address-conflict reports straight to subscribers once networking has
        /// started.
        /// </summary>
        public event NodeAddressConflictHandler NodeAddressConflict;

        public delegate void ProxyConnectionResultHandler(bool success, string proxyName, NetworkException failureReason);

        /// <summary>
        /// Forwards the router's proxy connection outcome unchanged.
        /// </summary>
        public event ProxyConnectionResultHandler ProxyConnectionResult;

        public event ConfigStateChangedHandler ConfigStateChanged;

        public event DeviceStateChangedHandler DeviceStateChanged;

        #region Networking-helper functions

        /// <summary>
        /// Logs only when the router or messaging object is missing. Otherwise it returns the
        /// started flag without logging, so handlers that run before Startup or after Shutdown
        /// return quietly.
        /// </summary>
        private bool IsNetworkingAvailable(string routineName)
        {
            if (this._messaging == null || this._router == null)
            {
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, routineName, "Networking is not available.");

                return false;
            }

            return this.NetworkingStarted;
        }

        /// <summary>
        /// Sends two guaranteed GetAttributes requests: six identity attributes first, then device
        /// status on its own. _messaging_ReceiveGetAttributesInfo relies on this split, because a
        /// reply that contains only device status is its cue to request venue data. It returns true
        /// only if both sends succeeded, and the throttle time is stamped either way.
        /// </summary>
        private bool SendStartupGetAttrProtocol(ushort nodeAddress, DetectedNode node)
        {
            IQNetAddress dest = new IQNetAddress(nodeAddress);
            // Replies come back to this application's node address and object 0, which
            // _messaging_ReceiveGetAttributesInfo requires before it processes them.
            IQNetAddress src = new IQNetAddress(this.NetworkPrefs.AppIQNetAddrInfo, DiscoveryManager._MY_OBJECT_ID);

            ushort[] attributes = { (ushort)eNmAttributes.NM_ATTR_CLASSNAME, (ushort)eNmAttributes.NM_ATTR_NAME, (ushort)eNmAttributes.NM_ATTR_ADMINPASSWORD, (ushort)eNmAttributes.NM_ATTR_CONFIGSTATE, (ushort)eNmAttributes.NM_ATTR_SWVERSION, (ushort)eNmAttributes.NM_ATTR_APPGUID };
            bool success = this._messaging.SendGetAttributes(attributes, dest, src, FLAGS.IQMSGFLAG_GUARANTEED);

            attributes = new ushort[] { (ushort)eNmAttributes.NM_ATTR_DEVICESTATUS };
            bool secondSuccess = this._messaging.SendGetAttributes(attributes, dest, src, FLAGS.IQMSGFLAG_GUARANTEED);

            lock (this)    // this is to throttle our GetAttributes flood - see KeepAliveSent (above)
            {
                node.LastSentGetAttributes = DateTime.Now;
            }

            return success && secondSuccess;
        }

        /// <summary>
        /// Sends a Hello that reuses the node's existing local session number, or a newly generated
        /// one. Nothing is sent while networking is down or disconnecting. Stamping
        /// LastSentGetAttributes here holds off the keep-alive and discovery attribute fallbacks
        /// for five seconds.
        /// </summary>
        private bool SendStartSessionCommand(DetectedNode node)
        {
            if (!this.IsNetworkingAvailable("SendStartSessionCommand") || this.IsDisconnecting)
            {
                return false;
            }

            ushort sessionNo = 0;

            lock (this)
            {
                // A result of 0 means no local session exists for this node yet, so a new number
                // is generated and recorded with the router before the Hello goes out.
                if ((sessionNo = this._router.Sessions.GetLocalSessionNo(node.NodeAddress, true)) == 0)
                {
                    sessionNo = GenerateSessionNo();
                    this._router.Sessions.SetLocalSessionNo(node.NodeAddress, sessionNo);
                }
            }

            node.LastSentGetAttributes = DateTime.Now; // this is to throttle our GetAttributes flood - see KeepAliveSent (above)

            return this._messaging.SendHello(new IQNetAddress(node.NodeAddress), sessionNo);
        }

        /// <summary>
        /// Hands out session numbers in sequence, starting from a random seed. With the seed at
        /// 65534, calls return 65534, then 65535, then 1, because the setter maps the wrapped 0 to
        /// MIN_SESSION_NO.
        /// </summary>
        private ushort GenerateSessionNo()
        {
            ushort retVal;

            lock (this._rand)
            {
                if (this.NextSessionNo == 0)
                {
                    // Random.Next excludes its upper bound, so the seed falls between 1 and 65534.
                    this.NextSessionNo = (ushort)this._rand.Next(MIN_SESSION_NO, MAX_SESSION_NO);
                }

                // The post-increment returns the current number and stores the next one through
                // the property setter.
                retVal = this.NextSessionNo++;
            }
            return retVal;
        }

        /// <summary>
        /// The availability check here only logs when objects are missing. The result is still
        /// forwarded to ProxyConnectionResult subscribers, and handler exceptions are logged.
        /// </summary>
        private void _router_ProxyConnectionCompleted(bool success, string proxyName, NetworkException failureReason)
        {
            try
            {
                this.IsNetworkingAvailable("_router_ProxyConnectionCompleted");

                if (this.ProxyConnectionResult != null)
                {
                    this.ProxyConnectionResult(success, proxyName, failureReason);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_router_ProxyConnectionCompleted", ex.Message);
            }
        }

        /// <summary>
        /// Moves a failed proxy's VLAN on to its next proxy, round-robin, and dials it. A failure
        /// for an endpoint that is not the current one in any VLAN is logged and otherwise ignored.
        /// </summary>
        private void _router_ProxyConnectionFailed(IPEndPoint ep, Exception ex)
        {
            if (ep.Address.Equals(IPAddress.None))
            {
                return; //we don't care because it's a VLAN bridge
            }

            if (!this.NetworkingStarted)
            {
                return;
            }

            RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.IMPORTANT,
                DateTime.Now, "ProxyConnectionFailed", ex.ToString());

   

            // This guy is coming back to tell us that we couldn't connect to this Proxy...
            // So, now we need to try the next Proxy in this Proxies VLAN.
            // Let's find that Proxy and try it!
            lock (this)
            {
                if (_proxyInfo == null || _failoverProxyIndex == null)
                {
                    return; //not using proxies so nothing we can do
                }

                // Each VLAN's current endpoint is compared with the failed one; every VLAN whose
                // current endpoint matches is advanced.
                for (int I = 0; I < _failoverProxyIndex.Length; I++)
                {
                    IPEndPoint pip = _proxyInfo.ProxyEndpoint(I, _failoverProxyIndex[I]);
                    if (pip.Equals(ep))
                    {
                        int proxyCount = _proxyInfo.ProxyCount(I);
                        // The slot wraps around. With three proxies in a VLAN and slot 2 failing,
                        // ++ gives 3, which is at least the count, so slot 0 is tried next.
                        if (++_failoverProxyIndex[I] >= proxyCount)
                        {
                            _failoverProxyIndex[I] = 0;
                        }

                        pip = _proxyInfo.ProxyEndpoint(I, _failoverProxyIndex[I]);
                        // If the next slot's endpoint is IPAddress.None, no attempt is made; that
                        // VLAN stays on that slot until another failure for it arrives.
                        if (!pip.Address.Equals(IPAddress.None))
                        {
                            string proxyIP = pip.Address.ToString();
                            ushort port = (ushort)pip.Port;

                            try
                            {
                                this._router.AttemptTCPProxyConnection((ushort)IQTCP.defaultPort, this._networkPrefs.AppIQNetAddrInfo, proxyIP,
                                            port, false, this._networkPrefs.ConnectionTimeout * 1000, this._networkPrefs.AppGuid.ToByteArray());
                            }
                            catch (Exception exception)
                            {
                                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.IMPORTANT,
                                    DateTime.Now, "ProxyConnectionFailed", ERROR_STRING_OPENPROXYTCP + proxyIP + ":" + port.ToString() + Environment.NewLine + exception.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a router report that a node's connection became active. It always creates a new
        /// DetectedNode for the address, replacing any detected entry, and then sends a Hello
        /// outside the lock. An existing online entry is left in place.
        /// </summary>
        private void _router_NetworkConnectionActive(ushort nodeAddress, GUID_BLOCK_TYPE guid)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_router_NetworkConnectionActive"))
                {
                    return;
                }

                DetectedNode node = null;
                lock (this)
                {
                    // A node already known under this address, without the address-changed mark,
                    // is logged as socket recycling before it is replaced. The mark is set by
                    // discovery and address changes, so nodes reached through those paths are not
                    // logged.
                    if ((this._detectedNodeList.ContainsKey(nodeAddress) && !this._detectedNodeList[nodeAddress].NodeAddressChanged) ||
                        (this._onlineNodeList.ContainsKey(nodeAddress) && !this._onlineNodeList[nodeAddress].NodeAddressChanged))
                    {
                        // We must be getting a Goodbye from the node chances are because of reaching the max allowed outgoing socket connections.
                        // In this case we need to destroy the node objects resulting in sending the applications a NodeOffline event.
                        // Afterwards we will create a new node and mark it online when receiving a response to our Hello Query.

                        // This should only happen when using non-windows machines (since Compact Framework has no mechanism to remove a dead socket at a low level)
                        // Windows CE and Linux actually leave zombie sockets for their platforms up to some arbitrary unit of time.  This can cause
                        // us to hold more sockets open than is allowed by the physical hardware layers of our target Nodes (NO_ROOM errors)

                        // To solve this we have implemented a socket recycling scheme where an outgoing connection which does not get closed
                        // in a timely fashion will be re-created when requested.  By setting up a new connection the zombie ones get freed up.

                        // For those that are curious, we discover a zombie connection by checking which sockets were not destroyed in the response
                        // to a KeepAlive IQTCP protocol.


                        RenriRa.Log(nodeAddress, logType.WARNING, logCategory.APPLICATION, logPriority.IMPORTANT,
                           DateTime.Now, "_router_NetworkConnectionActive", "Socket recycling successful." + Environment.NewLine + "Device Serial Number: " + guid.ToString());
                    }

                    node = new DetectedNode(nodeAddress, guid);
                    this._detectedNodeList[nodeAddress] = node;
                }

                this.SendStartSessionCommand(node);
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                   DateTime.Now, "_router_NetworkConnectionActive", ex.Message);
            }
        }

        /// <summary>
        /// Raises NodeOffline or NodeDiscoveryTimeout before removing the node from both
        /// dictionaries, so handlers can still look it up. Removal happens even while networking is
        /// stopped, because the availability check only logs.
        /// </summary>
        private void _router_NetworkConnectionInactive(ushort nodeAddress, GUID_BLOCK_TYPE guid)
        {
            try
            {
                this.IsNetworkingAvailable("_router_NetworkConnectionInactive");

                OnlineNode onlineNode = this.GetOnlineNode(nodeAddress);
                if (onlineNode != null)
                {
                    if (this.NodeOffline != null)
                    {
                        this.NodeOffline(onlineNode);
                    }
                }

                DetectedNode detectedNode = this.GetDetectedNode(nodeAddress);
                if (detectedNode != null)
                {
                    if (this.NodeDiscoveryTimeout != null)
                    {
                        this.NodeDiscoveryTimeout(detectedNode);
                    }
                }

                lock (this)
                {
                    this._onlineNodeList.Remove(nodeAddress);
                    this._detectedNodeList.Remove(nodeAddress);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_router_NetworkConnectionInactive", ex.Message);
            }
        }

        /// <summary>
        /// Re-keys the node under its new address and marks it as changed, so a later
        /// NetworkConnectionActive for the new address is not logged as recycling. AddressChanged
        /// is raised only for online nodes; detected nodes move silently.
        /// </summary>
        private void _router_NetworkNodeAddressChanged(ushort nodeAddressOld, ushort nodeAddressNew)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_router_NetworkNodeAddressChanged"))
                {
                    return;
                }

                bool success = false;

                OnlineNode node = this.GetOnlineNode(nodeAddressOld);
                if (node != null)
                {
                    lock (this)
                    {
                        this._onlineNodeList.Remove(nodeAddressOld);
                        node.NodeAddress = nodeAddressNew;
                        node.NodeAddressChanged = true;
                        this._onlineNodeList[nodeAddressNew] = node;
                    }
                    success = true;
                }
                else
                {
                    DetectedNode detectedNode = this.GetDetectedNode(nodeAddressOld);
                    if (detectedNode != null)
                    {
                        lock (this)
                        {
                            this._detectedNodeList.Remove(nodeAddressOld);
                            detectedNode.NodeAddress = nodeAddressNew;
                            detectedNode.NodeAddressChanged = true;
                            this._detectedNodeList[nodeAddressNew] = detectedNode;
                        }
                    }
                }
                if (success && this.AddressChanged != null)
                {
                    this.AddressChanged(nodeAddressOld, nodeAddressNew);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_router_NetworkNodeAddressChanged", ex.Message);
            }
        }

        private void _router_NetworkNodeAddressConflict(ushort nodeAddress)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_router_NetworkNodeAddressConflict"))
                {
                    return;
                }

                if (this.NodeAddressConflict != null)
                {
                    this.NodeAddressConflict(nodeAddress);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_router_NetworkNodeAddressConflict", ex.Message);
            }
        }

        // Returns true is the GUID or Node is found...
        private bool NodeFound(ushort nodeAddress, string routineName, bool logEvent)
        {
            // Address 0 is reported as not found without logging, whatever the dictionaries hold.
            if (nodeAddress == 0)
            {
                // for here, it's ok not to have a node address...
                return false;
            }

            bool retVal = false;
            lock (this)
            {
                // A node counts as found when it is in either dictionary.
                retVal = this._detectedNodeList.ContainsKey(nodeAddress) || this._onlineNodeList.ContainsKey(nodeAddress);
            }
            if (logEvent && !retVal)
            {
                RenriRa.Log(nodeAddress, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, routineName, "Device does not exist.");
            }
            return retVal;
        }

        /// <summary>
        /// Sends HelloInfo with the local number and the remote number stored in the router.
        /// MessagingReceiveHelloQuery stores the incoming number immediately before calling this,
        /// so the two agree.
        /// </summary>
        private bool SendAnswerSessionCommand(DetectedNode node, ushort localSessionNo, ushort remoteSessionNo)
        {
            if (!this.IsNetworkingAvailable("SendAnswerSessionCommand"))
            {
                return false;
            }

            return this._messaging.SendHelloInfo(new IQNetAddress(node.NodeAddress),
                localSessionNo, this._router.Sessions.GetRemoteSessionNo(node.NodeAddress));
        }

        /// <summary>
        /// Handles attribute replies. For a detected node it merges the attributes and, once the
        /// class name and admin password are known and any venue-data round is complete, promotes
        /// the node and raises NodeOnline. For an online node it merges the attributes and raises
        /// the matching change events.
        /// </summary>
        private void _messaging_ReceiveGetAttributesInfo(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_messaging_ReceiveGetAttributesInfo"))
                {
                    return;
                }

                if (!this.NodeFound(Src.node, "_messaging_ReceiveGetAttributesInfo", false))
                {
                    return;
                }

                // Only replies from virtual device 0 and object 0 are processed.
                if (Src.vd != 0 || Src.obj != _MY_OBJECT_ID)
                {
                    // This is per the protocol spec
                    return;
                }

                if (Attributes == null)
                {
                    RenriRa.Log(Src.node, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                        DateTime.Now, "_messaging_ReceiveGetAttributesInfo", "Payload.Attributes from Device is null.");
                    return;
                }

                bool isNewNode = false;
                bool nodeAlreadyOnline = false;
                OnlineNode newNode = null;

                lock (this)
                {
                    // Here isNewNode means the node is still in the detected dictionary.
                    isNewNode = this._detectedNodeList.ContainsKey(Src.node);
                    nodeAlreadyOnline = this._onlineNodeList.ContainsKey(Src.node);

                    if (isNewNode)
                    {
                        // If a node is in both dictionaries, the online entry wins: the detected
                        // copy is dropped and this reply is handled as an update to the online
                        // node.
                        if (nodeAlreadyOnline)
                        {
                            RenriRa.Log(Src.node, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                                DateTime.Now, "_messaging_ReceiveGetAttributesInfo", "Node collections:  inconsistent state 1.");
                            this._detectedNodeList.Remove(Src.node);
                            isNewNode = false;
                        }
                    }

                    if (isNewNode)
                    {
                        DetectedNode detectedNode = this._detectedNodeList[Src.node];

                        detectedNode.AddAttributes(Attributes);

                        // Promotion requires a reply addressed to object 0 and, after merging,
                        // both an admin password and a class name. Otherwise the node stays
                        // detected and the method returns.
                        if (Dest.obj == DiscoveryManager._MY_OBJECT_ID && detectedNode.AdminPassword != null && detectedNode.ClassName != null)
                        {
                            // For a node whose class and version support venue data: the
                            // six-attribute reply fails the length check and returns, the
                            // device-status-only reply triggers the venue request, and only the
                            // venue reply promotes the node. Nodes without venue data are promoted
                            // on the first reply that completes the class name and password.
                            if (this._queryDeviceInfo != null && this._queryDeviceInfo.ImplementsVenueData(detectedNode.ClassName, detectedNode.SoftwareVersion))
                            {
                                if ((Attributes.Length == 1) && (Attributes[0].ID == (ushort)eNmAttributes.NM_ATTR_DEVICESTATUS))
                                {
                                    ushort[] attributes;
                                    if (this._queryDeviceInfo.ImplementsVenueDataV3(detectedNode.ClassName, detectedNode.SoftwareVersion))
                                    {
                                        attributes = new ushort[] { (ushort)eNmAttributes.NM_ATTR_VENUEDATA_LOCATION, (ushort)eNmAttributes.NM_ATTR_VENUEDATA_VENUE, (ushort)eNmAttributes.NM_ATTR_VENUEDATA_DEVICE_CATEGORY, (ushort)eNmAttributes.NM_ATTR_VENUEDATA_DESCRIPTION, (ushort)eNmAttributes.NM_ATTR_VENUEDATA_RECALLZONE };
                                    }
                                    else
                                    {
                                        attributes = new ushort[] { (ushort)eNmAttributes.NM_ATTR_VENUEDATA_LOCATION, (ushort)eNmAttributes.NM_ATTR_VENUEDATA_VENUE, (ushort)eNmAttributes.NM_ATTR_VENUEDATA_DEVICE_CATEGORY };
                                    }
                                    this._messaging.SendGetAttributes(attributes, Src, Dest, FLAGS.IQMSGFLAG_GUARANTEED);
                                    return;
                                }
                                else if (this._queryDeviceInfo.ImplementsVenueDataV3(detectedNode.ClassName, detectedNode.SoftwareVersion))
                                {
                                    // The venue reply must contain exactly five attributes, and
                                    // each of the five venue IDs must be among them. Anything else
                                    // leaves the node detected, waiting for a later reply.
                                    if (Attributes.Length != 5)
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_LOCATION))
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_VENUE))
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_DEVICE_CATEGORY))
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_DESCRIPTION))
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_RECALLZONE))
                                        return;
                                }
                                else
                                {
                                    if (Attributes.Length != 3)
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_LOCATION))
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_VENUE))
                                        return;
                                    if (!AttributesContains(Attributes, eNmAttributes.NM_ATTR_VENUEDATA_DEVICE_CATEGORY))
                                        return;
                                }
                            }

                            // The OnlineNode is built from the detected node, which already holds
                            // every merged attribute. Add cannot collide here, because the case
                            // where the node was already online was handled above.
                            newNode = new OnlineNode(detectedNode);

                            this._detectedNodeList.Remove(Src.node);
                            this._onlineNodeList.Add(Src.node, newNode);
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                // OPTIMIZATION:  We could notify UI's here (again) with the Node/GUID - because it may not have the complete
                // information set (such as AdminPassword) available for all callers.  However, doing this notification now
                // would make the UI refresh AGAIN because every call of this routine that contains the same GUID/Node as the 
                // new node would raise the NodeOnline event.

                if (newNode != null)
                {
                    // Go ahead and raise the event - we've added the new node with the minimum amount of information (Guid/NodeAddress)
                    // so UIs can start working ASAP.  That is the position of a net (default) SA GetAttributes Info (subsequent is telemetry).
                    if (this.NodeOnline != null)
                    {
                        // NodeOnline is raised outside the lock. The method then returns, so
                        // attributes from this reply raise no separate change events.
                        this.NodeOnline(newNode);
                    }
                    return;
                }

                // Update path for a node that is already online. A node found in neither
                // dictionary means an entry was removed while this reply was on its way.
                newNode = this.GetOnlineNode(Src.node);
                if (newNode == null)
                {
                    RenriRa.Log(Src.node, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                        DateTime.Now, "_messaging_ReceiveGetAttributesInfo", "Node collections:  inconsistent state 2.");
                    return;
                }

                // The venue data is copied before merging, so the comparison below can tell
                // whether this reply changed it.
                VenueData beforeVenueData = new VenueData(newNode.VenueData);
                newNode.AddAttributes(Attributes);

                // Raise VenueDataChangedHandler Event only if our VenueData Attributes changed
                bool raiseVenueEvent = false;
                // Name, password, config-state and device-status events fire whenever the
                // attribute is present in a reply, even if the value is the same.
                foreach (ATTRIB_DATA ad in Attributes)
                {
                    switch ((eNmAttributes)ad.ID)
                    {
                        case eNmAttributes.NM_ATTR_VENUEDATA_VERSION:
                        case eNmAttributes.NM_ATTR_VENUEDATA_PERSISTENTDATASTORAGE:
                        case eNmAttributes.NM_ATTR_VENUEDATA_MAXPERSISTENDATASTORAGE:
                        case eNmAttributes.NM_ATTR_VENUEDATA_SEQUENTIALDATASTORAGE:
                            // These attributes are not currently archived in DevConnect so we can safely skip raising this event
                            continue;                  
                        case eNmAttributes.NM_ATTR_NAME:
                            if (this.NameChanged != null)
                            {
                                this.NameChanged(newNode.NodeAddress, newNode.Name);
                            }
                            continue;
                        case eNmAttributes.NM_ATTR_ADMINPASSWORD:
                            if (this.AdminPasswordChanged != null)
                            {
                                this.AdminPasswordChanged(newNode.NodeAddress, newNode.AdminPassword);
                            }
                            continue;
                        case eNmAttributes.NM_ATTR_CONFIGSTATE:
                            if (this.ConfigStateChanged != null)
                            {
                                this.ConfigStateChanged(newNode.NodeAddress, newNode.ConfigState);
                            }
                            continue;
                        case eNmAttributes.NM_ATTR_DEVICESTATUS:
                            if (this.DeviceStateChanged != null)
                            {
                                this.DeviceStateChanged(newNode.NodeAddress, newNode.DeviceState);
                            }
                            continue;
                        case eNmAttributes.NM_ATTR_VENUEDATA_LOCATION:
                        case eNmAttributes.NM_ATTR_VENUEDATA_VENUE:
                        case eNmAttributes.NM_ATTR_VENUEDATA_DEVICE_CATEGORY:
                        case eNmAttributes.NM_ATTR_VENUEDATA_DESCRIPTION:
                        case eNmAttributes.NM_ATTR_VENUEDATA_RECALLZONE:
                            raiseVenueEvent = true;
                            continue;
                    }
                }

                if (raiseVenueEvent && this.VenueDataChanged != null)
                {
                    // The venue event is raised when the data changed, or, if unchanged, when the
                    // product lookup finds an Array container type.
                    if (!newNode.VenueData.Equals(beforeVenueData))
                    {
                        this.VenueDataChanged(newNode.NodeAddress, newNode.VenueData);
                    }
                    else if (!String.IsNullOrEmpty(newNode.ClassName))
                    {
                        ProductInfo pi = NodeCollectionManager.Instance.Products.FindProductClassName(newNode.ClassName);
                        if (pi != null && pi.ContainerType == DeviceContainerType.Array)
                        {
                            // We received something in the venue data before updating the node
                            // collection manager with this product.  Don't miss that data because
                            // we might not receive another update of this information.
                            this.VenueDataChanged(newNode.NodeAddress, newNode.VenueData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_messaging_ReceiveGetAttributesInfo", ex.Message);

            }
        }

        /// <summary>
        /// Linear scan of the reply for one attribute ID. Duplicate IDs in a reply are not
        /// detected, so with the length checks above, five entries sharing one ID still fail on the
        /// missing IDs.
        /// </summary>
        private bool AttributesContains(ATTRIB_DATA[] Attributes, eNmAttributes attributeID)
        {
            for (int i = 0; i < Attributes.Length; i++)
            {
                if (Attributes[i].ID == (ushort)attributeID)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Answers a device's attribute request about this application. It fixes the values: app
        /// name as class name, machine name as name, empty password and config state, product
        /// version, app GUID and a zero device status. The reply swaps the request's source and
        /// destination.
        /// </summary>
        private void _messaging_ReceiveGetAttributes(ushort[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_messaging_ReceiveGetAttributes"))
                {
                    return;
                }

                if (!this.NodeFound(Src.node, "_messaging_ReceiveGetAttributes", false))
                {
                    return;
                }

                // Requests not addressed to this application's node, virtual device 0 and object 0
                // are dropped without an answer.
                if (Dest.node != this._networkPrefs.AppIQNetAddrInfo || Dest.vd != 0 || Dest.obj != _MY_OBJECT_ID)
                {
                    // This is per protocol spec
                    return;
                }

                ArrayList retVal = new ArrayList();
                foreach (ushort attrib in Attributes)
                {
                    switch (attrib)
                    {
                        // The address attribute is skipped without a reply entry, as are IDs that
                        // no case handles, so the reply can be shorter than the request.
                        case (ushort)eNmAttributes.NM_ATTR_ADDRESS:
                            continue;
                        case (ushort)eNmAttributes.NM_ATTR_CLASSNAME:
                            retVal.Add(new ATTRIB_DATA((eNmAttributes)(byte)attrib, (eSvValueTypes)(byte)SV_VALUE_TYPE.STRING, TeltaNexStrings.APP_NAME));
                            break;
                        case (ushort)eNmAttributes.NM_ATTR_NAME:
                            retVal.Add(new ATTRIB_DATA((eNmAttributes)(byte)attrib, (eSvValueTypes)(byte)SV_VALUE_TYPE.STRING, Environment.MachineName));
                            break;
                        case (ushort)eNmAttributes.NM_ATTR_ADMINPASSWORD:
                            retVal.Add(new ATTRIB_DATA((eNmAttributes)(byte)attrib, (eSvValueTypes)(byte)SV_VALUE_TYPE.BYTE_ARRAY, new byte[] { }));
                            break;
                        case (ushort)eNmAttributes.NM_ATTR_CONFIGSTATE:
                            retVal.Add(new ATTRIB_DATA((eNmAttributes)(byte)attrib, (eSvValueTypes)(byte)SV_VALUE_TYPE.BYTE_ARRAY, new byte[] { }));
                            break;
                        case (ushort)eNmAttributes.NM_ATTR_SWVERSION:
                            retVal.Add(new ATTRIB_DATA((eNmAttributes)(byte)attrib, (eSvValueTypes)(byte)SV_VALUE_TYPE.STRING, Application.ProductVersion));
                            break;
                        case (ushort)eNmAttributes.NM_ATTR_APPGUID:
                            retVal.Add(new ATTRIB_DATA((eNmAttributes)(byte)attrib, (eSvValueTypes)(byte)SV_VALUE_TYPE.BYTE_ARRAY, this._networkPrefs.AppGuid.ToByteArray()));
                            break;
                        case (ushort)eNmAttributes.NM_ATTR_DEVICESTATUS:
                            retVal.Add(new ATTRIB_DATA((eNmAttributes)(byte)attrib, (eSvValueTypes)(byte)SV_VALUE_TYPE.BINARY32, (UInt32)0));
                            break;
                    }
                }

                // The collected entries are copied into a typed array in the order they were
                // requested.
                ATTRIB_DATA[] data = new ATTRIB_DATA[retVal.Count];
                for (int i = 0; i < retVal.Count; i++)
                {
                    data[i] = (ATTRIB_DATA)retVal[i];
                }

                this._messaging.SendGetAttributesInfo(data, Src, Dest, FLAGS.IQMSGFLAG_GUARANTEED);
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_messaging_ReceiveGetAttributes", ex.Message);
            }
        }

        /// <summary>
        /// Answers a discovery message with DiscoInfo to the sender and then handles it as if a
        /// DiscoInfo had arrived, so the sender is registered as well.
        /// </summary>
        private void _messaging_ReceiveDisco(ushort node, byte Cost, GUID_BLOCK_TYPE Guid, uint MaxMessageSize, byte NetworkID, IQNetAddress Dest, IQNetAddress Src, ushort Flags, INetInfo netInfo)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_messaging_ReceiveDisco"))
                {
                    return;
                }

                this._messaging.SendDiscoInfo(new IQNetAddress(node), 10000);

                _messaging_ReceiveDiscoInfo(node, Cost, Guid, MaxMessageSize, NetworkID, Dest, Src, Flags, netInfo);
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_messaging_ReceiveDisco", ex.Message);
            }
        }

        /// <summary>
        /// Records the sender of a discovery reply. An unknown node becomes a new detected entry
        /// marked as address-changed. For a node that is detected but not online, it stores the net
        /// info and, if an attributes request is more than five seconds old, sends the attributes
        /// request again. Online nodes are left alone.
        /// </summary>
        private void _messaging_ReceiveDiscoInfo(ushort Node, byte Cost, GUID_BLOCK_TYPE Guid, uint MaxMessageSize, byte NetworkID, IQNetAddress Dest, IQNetAddress Src, ushort Flags, INetInfo netInfo)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_messaging_ReceiveDiscoInfo"))
                {
                    return;
                }

                lock (this)
                {
                    if (!this.NodeFound(Node, "_messaging_ReceiveDiscoInfo", false))
                    {
                        DetectedNode newNode = new DetectedNode(Node, Guid);
                        newNode.NodeAddressChanged = true;
                        this._detectedNodeList[Node] = newNode;
                    }

                    // An OnlineNode can be assigned to this DetectedNode variable, which shows
                    // that OnlineNode derives from DetectedNode; a non-null result means the node
                    // is online and nothing more is done.
                    DetectedNode detectedNode = this.GetOnlineNode(Node);

                    // If we didn't find an existing OnlineNode, we must not have one with this
                    // Node Address and Make/Serial Number (it's come back online with a different MAC/IP address?)
                    if (detectedNode == null)
                    {
                        // Hmm... is this a Node we know about?
                        detectedNode = this.GetDetectedNode(Node);

                        if (detectedNode != null)
                        {
                            // This node might be in both our online and detected list so only add the NetInfo to the detected lists node.
                            detectedNode.SetNetInfo(netInfo, Cost);

                            // Occasionally we see a PDisco response before the Hello or GetAttributes response is received on an internal or external VLAN; So check the timing 
                            // of no devices to verify the LastSentGetAttributes property has a valid time.
                            if (!detectedNode.LastSentGetAttributes.Equals(DateTime.MinValue))
                            {
                                // Occasionally a discovery sends a node back online speedily and the console will miss a GetAttributeResponse.
                                // Here too we will check to see if it's a dual VLAN device that responds to the discovery messages and either the Hello or GetAttributes messages arrives
                                // much later (Keep-Alive already sent).  To deal with this circumstance we use the LastSentGetAttributes property with a five second threshold.
                                if (detectedNode.LastSentGetAttributes.AddSeconds(5) < System.DateTime.Now)
                                {
                                    // A local session without a remote number means our Hello was
                                    // never answered. Removing it lets the next Hello exchange
                                    // negotiate from scratch.
                                    if (this._router.Sessions.GetLocalSessionNo(detectedNode.NodeAddress, true) != 0 &&
                                        this._router.Sessions.GetRemoteSessionNo(detectedNode.NodeAddress) == 0)
                                    {
                                        // We need to reset the local sesssion no because the PDisco maybe queued up and hadn't arrived yet.
                                        // We want to make sure we are to force an answer session command for this node.
                                        this._router.Sessions.RemoveSession(detectedNode.NodeAddress);
                                    }

                                    // This device doesn't respond to Network Services yet (GetAttributes) so send the command to connect anyway.
                                    this.SendStartupGetAttrProtocol(Node, detectedNode);
                                }
                            }
                        }
                        else
                        {
                            // Oops... let's log some errors.
                            RenriRa.Log(Node, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                                DateTime.Now, "_messaging_ReceiveDiscoInfo", "Node collections:  inconsistent state 3.");
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(Node, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_messaging_ReceiveDiscoInfo", ex.Message);
            }
        }

        /// <summary>
        /// A fail-safe discovery is handled exactly like a normal discovery: the DiscoInfo reply is
        /// sent and the node is registered.
        /// </summary>
        private void _messaging_ReceiveDiscoFailSafe(ushort Node, byte Cost, GUID_BLOCK_TYPE Guid, uint MaxMessageSize, byte NetworkID, IQNetAddress Dest, IQNetAddress Src, ushort Flags, INetInfo netInfo)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_messaging_ReceiveDiscoFailSafe"))
                {
                    return;
                }

                this._messaging_ReceiveDisco(Node, Cost, Guid, MaxMessageSize, NetworkID, Dest, Src, Flags, netInfo);
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(Node, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_messaging_ReceiveDiscoFailSafe", ex.Message);
            }
        }

        /// <summary>
        /// If a device asks for the address this application already uses, an AddressUsed message
        /// naming that address goes out to address 0xFFFF. Requests for other addresses get no
        /// reply.
        /// </summary>
        private void _messaging_ReceiveRequestAddress(ushort Address, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_messaging_ReceiveRequestAddress"))
                {
                    return;
                }

                if (Address == this._messaging.MyNode)
                {
                    // Notify sender, the address is already used
                    this._messaging.SendAddressUsed(new IQNetAddress(0xFFFF), new IQNetAddress(Address), 0);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_messaging_ReceiveRequestAddress", ex.Message);
            }
        }

        private void _messaging_ReceiveAddressUsed(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            try
            {
                if (!this.IsNetworkingAvailable("_messaging_ReceiveAddressUsed"))
                {
                    return;
                }

                if (!this.NodeFound(Src.node, "_messaging_ReceiveAddressUsed", false))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "_messaging_ReceiveAddressUsed", ex.Message);
            }
        }

        /// <summary>
        /// Negotiates sessions. A first Hello gets a new local number, an answer and an attributes
        /// request. A Hello whose number matches the stored remote number, or arrives when none is
        /// stored, gets only an answer. A different number demotes an online node, raises
        /// NodeOffline, and starts a new local session and attributes round.
        /// </summary>
        private void MessagingReceiveHelloQuery(IQNetAddress dest, IQNetAddress src, ushort flags, ushort sessionNo, ushort flagMask)
        {
            try
            {
                if (!this.IsNetworkingAvailable("MessagingReceiveHelloQuery"))
                {
                    return;
                }

                DetectedNode detectedNode = this.GetDetectedNode(src.node);

                // We won't currently accept Hello from yet-to-be-discovered Nodes (as they *should* send us a disco first, and if they don't,
                // there's no driver on our end to test them with, anyway...)
                if (detectedNode == null)
                {
                    // Online nodes are searched as well; OnlineNode derives from DetectedNode, so
                    // either kind can be held here.
                    detectedNode = this.GetOnlineNode(src.node);
                }

                if (detectedNode == null)
                {
                    return;
                }

                bool action = false;
                ushort sessionNum = 0;

                lock (this)
                {
                    // A zero local session number means no session yet, so one is created and
                    // action stays false. A non-zero number sets action, and the remote number is
                    // then checked for a bounce.
                    if ((sessionNum = this._router.Sessions.GetLocalSessionNo(detectedNode.NodeAddress, true)) == 0)
                    {
                        // Just checked and no one on the other end has been talking to us before.
                        sessionNum = this.GenerateSessionNo();
                        this._router.Sessions.SetLocalSessionNo(detectedNode.NodeAddress, sessionNum);
                    }
                    else
                    {
                        action = true;
                    }
                }

                bool sendHelloQuerySession = false;
                if (action)
                {
                    // Ok, we know someone on this end has talked to the node before, and the node has talked to us.
                    // So, this means something has bounced, and we need to stop communicating until this issue
                    // gets resolved.
                    if (this._router.Sessions.GetRemoteSessionNo(detectedNode.NodeAddress) != 0 &&
                        this._router.Sessions.GetRemoteSessionNo(detectedNode.NodeAddress) != sessionNo) // they bounced...
                    {
                        // An online node whose session bounced is moved back to the detected
                        // dictionary, under the sender's address, so that the attributes round
                        // below can promote it again.
                        if (detectedNode is OnlineNode)
                        {
                            if (this.NodeOffline != null)
                            {
                                this.NodeOffline(detectedNode as OnlineNode);
                            }
                            lock (this)
                            {
                                this._detectedNodeList[src.node] = detectedNode;
                                this._onlineNodeList.Remove(src.node);
                            }
                        }

                        sendHelloQuerySession = true;
                        lock (this)
                        {
                            sessionNum = this.GenerateSessionNo();
                            this._router.Sessions.SetLocalSessionNo(detectedNode.NodeAddress, sessionNum);
                        }
                    }
                }
                // The incoming number is stored before the answer is sent, because
                // SendAnswerSessionCommand reads the remote number back from the router.
                this._router.Sessions.SetRemoteSessionNo(src.node, sessionNo);
                this._router.Sessions.SetRemoteFlagMask(src.node, flagMask);

                this.SendAnswerSessionCommand(detectedNode, sessionNum, sessionNo);

                // We are reconnecting if we did not do a HelloQuery earlier so send a GetAttributes 
                // Here again we want to wait for our response to be given before marking a node online
                // and creating an OnlineNode Object.  This should allow us to have a complete set of Attributes
                // for creating Driver Containers.
                if (!action || sendHelloQuerySession)
                {
                    this.SendStartupGetAttrProtocol(src.node, detectedNode);
                }
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "MessagingReceiveHelloQuery", ex.Message);
            }
        }

        /// <summary>
        /// Stores the peer's session number and flag mask and always sends the attributes request.
        /// The five-second throttle is not consulted on this path.
        /// </summary>
        private void MessagingReceiveHelloInfo(IQNetAddress dest, IQNetAddress src, ushort flags, ushort sessionNo, ushort flagMask)
        {
            if (!this.IsNetworkingAvailable("MessagingReceiveHelloInfo"))
            {
                return;
            }

            DetectedNode detectedNode = this.GetDetectedNode(src.node);

            // We won't currently accept Hello from yet-to-be-discovered Nodes (as they *should* send us a disco first, and if they don't,
            // there's no driver on our end to test them with, anyway...)
            if (detectedNode == null)
            {
                detectedNode = this.GetOnlineNode(src.node);
            }

            if (detectedNode == null)
            {
                return;
            }

            this._router.Sessions.SetRemoteSessionNo(src.node, sessionNo);
            this._router.Sessions.SetRemoteFlagMask(src.node, flagMask);

            // We are reconnecting if we did not do a HelloQuery earlier so send a GetAttributes 
            // Here again we want to wait for our response to be given before marking a node online
            // and creating an OnlineNode Object.  This should allow us to have a complete set of Attributes
            // for creating Driver Containers.
            this.SendStartupGetAttrProtocol(src.node, detectedNode);
        }

        /// <summary>
        /// A Hello error discards the whole session with this node and goes straight to an
        /// attributes request, without a new Hello.
        /// </summary>
        private void MessagingReceiveHelloError(IQNetAddress dest, IQNetAddress src, ushort flags, ushort sessionNo, ushort flagMask)
        {
            if (!this.IsNetworkingAvailable("MessagingReceiveHelloError"))
            {
                return;
            }

            DetectedNode detectedNode = this.GetDetectedNode(src.node);

            // We won't currently accept Hello from yet-to-be-discovered Nodes (as they *should* send us a disco first, and if they don't,
            // there's no driver on our end to test them with, anyway...)
            if (detectedNode == null)
            {
                detectedNode = this.GetOnlineNode(src.node);
            }

            if (detectedNode == null)
            {
                return;
            }

            this._router.Sessions.RemoveSession(src.node);

            // We are reconnecting if we did not do a HelloQuery earlier so send a GetAttributes 
            // Here again we want to wait for our response to be given before marking a node online
            // and creating an OnlineNode Object.  This should allow us to have a complete set of Attributes
            // for creating Driver Containers.
            this.SendStartupGetAttrProtocol(src.node, detectedNode);
        }

        /// <summary>
        /// Only the session is dropped; the node stays in whichever dictionary holds it until its
        /// connection goes inactive or the next Hello resets things.
        /// </summary>
        private void MessagingReceiveGoodbye(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            if (!this.IsNetworkingAvailable("MessagingReceiveGoodbye"))
            {
                return;
            }

            // We need to reset our sessions or we will never again recognize this device
            this._router.Sessions.RemoveSession(Src.node);
        }

        /// <summary>
        /// Answers a network-info request only when it names this application's GUID. The adapter
        /// data from Router.GetNetworkInterfaceData is then sent to address 0xFFFF.
        /// </summary>
        private void MessagingReceiveGetNetworkInfoRequest(GUID_BLOCK_TYPE Guid, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            try
            {
                if (!this.IsNetworkingAvailable("MessagingReceiveGetNetworkInfoRequest"))
                {
                    return;
                }

                if (!Guid.Equals(new GUID_BLOCK_TYPE(this._networkPrefs.AppGuid.ToByteArray())))
                {
                    return;
                }

                ArrayList networkInfoData = Router.GetNetworkInterfaceData();
                this._messaging.SendGetNetworkInfo(Guid, networkInfoData, new IQNetAddress(0xFFFF));
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL,
                    DateTime.Now, "MessagingReceiveGetNetworkInfoRequest", ex.Message);
            }
        }

        /// <summary>
        /// An INFO bridging message is only logged as a state change. Any other bridging message
        /// from another node that targets 0, 0xFFFF or this application and names this
        /// application's GUID is answered with an error message declining bridging.
        /// </summary>
        private void _messaging_ReceiveBridging(ushort Time, GUID_BLOCK_TYPE Guid, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            try
            {
                if (IQMessaging.IsINFO(Flags))
                {
                    string stateStr = Time == 0 ? "is not Bridging" : "is Bridging";
                    // Time 0 gives "Device is not Bridging.", 0xFFFF gives "Device is Bridging
                    // forever", and any other value uses the "N" format, so 1500 reads as " for
                    // 1,500.00 milliseconds" in an en-US culture.
                    string timeStr = Time == 0 ? "." : " for" + (Time == 0xFFFF ? "ever" : " " + Time.ToString("N") + " milliseconds");

                    // Log this transition
                    RenriRa.Log(Src.node, logType.WARNING, logCategory.CONNECTIVITY, logPriority.IMPORTANT,
                        DateTime.Now, "_messaging_ReceiveBridging", "Device " + stateStr + timeStr);

                    return;
                }

                // Received a Bridging message - tell the Node that we don't do it...
                if (Src.node != this.NetworkPrefs.AppIQNetAddrInfo)
                {
                    if (Dest.node == 0 || Dest.node == 0xFFFF || Dest.node == this.NetworkPrefs.AppIQNetAddrInfo)
                    {
                        GUID_BLOCK_TYPE myGuid = new GUID_BLOCK_TYPE(this.NetworkPrefs.AppGuid.ToByteArray());
                        if (myGuid.Equals(Guid))
                        {
                            IQFRAME frame = IQMessaging.CreateFrame(10, Src, Dest, (ushort)0);
                            this._messaging.SendErrorMessageHeaderOK(frame, 9, "SA does not do Bridging", false);
                        }
                    }
                }   
            }
            catch (Exception ex)
            {
                // Log it
                RenriRa.Log(Src.node, logType.ERROR, logCategory.APPLICATION, logPriority.IMPORTANT,
                    DateTime.Now, "_messaging_ReceiveBridging", ex.ToString());
            }
        }

        private void _messaging_ReceiveGetNetworkInfo(GUID_BLOCK_TYPE Guid, ArrayList NetworkInfoData, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
        }
        #endregion

        #region Messaging Delegate Methods

        /// <summary>
        /// Subscribes the six router handlers. There is no check for an existing subscription, so
        /// each extra call makes every handler run one more time per event.
        /// </summary>
        public void AddRouterDelegates()
        {
            if (this._router == null)
            {
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL, 
                    DateTime.Now, "AddRouterDelegates", "_router is null.");
                return;
            }

            // Router Delegates
            this._router.ProxyConnectionCompleted += new Router.ProxyConnectionCompletedHandler(this._router_ProxyConnectionCompleted);
            this._router.ProxyConnectionFailed += new IQTCP.ProxyConnectionFailedHandler(this._router_ProxyConnectionFailed);

            this._router.NetworkConnectionActive += new Router.NetworkConnectionActiveHandler(this._router_NetworkConnectionActive);
            this._router.NetworkConnectionInactive += new Router.NetworkConnectionInactiveHandler(this._router_NetworkConnectionInactive);

            this._router.NetworkNodeAddressChanged += new Router.NetworkNodeAddressChangedHandler(this._router_NetworkNodeAddressChanged);
            this._router.NetworkNodeAddressConflict += new Router.NetworkNodeAddressConflictHandler(this._router_NetworkNodeAddressConflict);
        }

        /// <summary>
        /// Removes the router handlers that AddRouterDelegates added; each call removes one
        /// subscription per handler.
        /// </summary>
        public void SubtractRouterDelegates()
        {
            if (this._router == null)
            {
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL, 
                    DateTime.Now, "SubtractRouterDelegates", "_router is null.");
                return;
            }

            // Router Delegates
            this._router.ProxyConnectionCompleted -= new Router.ProxyConnectionCompletedHandler(this._router_ProxyConnectionCompleted);
            this._router.ProxyConnectionFailed -= new IQTCP.ProxyConnectionFailedHandler(this._router_ProxyConnectionFailed);

            this._router.NetworkConnectionActive -= new Router.NetworkConnectionActiveHandler(this._router_NetworkConnectionActive);
            this._router.NetworkConnectionInactive -= new Router.NetworkConnectionInactiveHandler(this._router_NetworkConnectionInactive);

            this._router.NetworkNodeAddressChanged -= new Router.NetworkNodeAddressChangedHandler(this._router_NetworkNodeAddressChanged);
            this._router.NetworkNodeAddressConflict -= new Router.NetworkNodeAddressConflictHandler(this._router_NetworkNodeAddressConflict);
        }

        /// <summary>
        /// Subscribes every messaging handler. All three discovery events share one handler
        /// signature, and the three Hello events share another.
        /// </summary>
        public void AddMessagingDelegates()
        {
            if (this._messaging == null)
            {
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL, 
                    DateTime.Now, "AddMessagingDelegates", "_messaging is null.");
                return;
            }

            this._messaging.ReceiveGetAttributesInfo += new IQMessaging.ReceiveGetAttributesInfoHandler(this._messaging_ReceiveGetAttributesInfo);
            this._messaging.ReceiveGetAttributes += new IQMessaging.ReceiveGetAttributesHandler(this._messaging_ReceiveGetAttributes);

            this._messaging.ReceiveDisco += new IQMessaging.ReceiveDiscoHandler(this._messaging_ReceiveDisco);
            this._messaging.ReceiveDiscoInfo += new IQMessaging.ReceiveDiscoHandler(this._messaging_ReceiveDiscoInfo);
            this._messaging.ReceiveDiscoFailSafe += new IQMessaging.ReceiveDiscoHandler(this._messaging_ReceiveDiscoFailSafe);

            this._messaging.ReceiveRequestAddress += new IQMessaging.ReceiveRequestAddressHandler(this._messaging_ReceiveRequestAddress);
            this._messaging.ReceiveAddressUsed += new IQMessaging.ReceiveAddressUsedHandler(this._messaging_ReceiveAddressUsed);

            this._messaging.ReceiveHelloQuery += new IQMessaging.ReceiveHelloHandler(this.MessagingReceiveHelloQuery);
            this._messaging.ReceiveHelloInfo += new IQMessaging.ReceiveHelloHandler(this.MessagingReceiveHelloInfo);
            this._messaging.ReceiveHelloError += new IQMessaging.ReceiveHelloHandler(this.MessagingReceiveHelloError);

            this._messaging.ReceiveGoodbye += new IQMessaging.ReceiveGoodbyeHandler(this.MessagingReceiveGoodbye);

            this._messaging.ReceiveGetNetworkInfoRequest += new IQMessaging.ReceiveGetNetworkInfoRequestHandler(this.MessagingReceiveGetNetworkInfoRequest);

            this._messaging.ReceiveBridging += new IQMessaging.ReceiveBridgingHandler(this._messaging_ReceiveBridging);
            this._messaging.ReceiveGetNetworkInfo += new IQMessaging.ReceiveGetNetworkInfoHandler(this._messaging_ReceiveGetNetworkInfo);
        }

        /// <summary>
        /// Removes the messaging handlers; Shutdown calls this after messaging has stopped and
        /// before connections close.
        /// </summary>
        public void SubtractMessagingDelegates()
        {
            if (this._messaging == null)
            {
                RenriRa.Log(0, logType.ERROR, logCategory.APPLICATION, logPriority.NORMAL, 
                    DateTime.Now, "SubtractMessagingDelegates", "_messaging is null.");
                return;
            }

            this._messaging.ReceiveGetAttributesInfo -= new IQMessaging.ReceiveGetAttributesInfoHandler(this._messaging_ReceiveGetAttributesInfo);
            this._messaging.ReceiveGetAttributes -= new IQMessaging.ReceiveGetAttributesHandler(this._messaging_ReceiveGetAttributes);

            this._messaging.ReceiveDisco -= new IQMessaging.ReceiveDiscoHandler(this._messaging_ReceiveDisco);
            this._messaging.ReceiveDiscoInfo -= new IQMessaging.ReceiveDiscoHandler(this._messaging_ReceiveDiscoInfo);
            this._messaging.ReceiveDiscoFailSafe -= new IQMessaging.ReceiveDiscoHandler(this._messaging_ReceiveDiscoFailSafe);

            this._messaging.ReceiveRequestAddress -= new IQMessaging.ReceiveRequestAddressHandler(this._messaging_ReceiveRequestAddress);
            this._messaging.ReceiveAddressUsed -= new IQMessaging.ReceiveAddressUsedHandler(this._messaging_ReceiveAddressUsed);

            this._messaging.ReceiveHelloQuery -= new IQMessaging.ReceiveHelloHandler(this.MessagingReceiveHelloQuery);
            this._messaging.ReceiveHelloInfo -= new IQMessaging.ReceiveHelloHandler(this.MessagingReceiveHelloInfo);
            this._messaging.ReceiveHelloError -= new IQMessaging.ReceiveHelloHandler(this.MessagingReceiveHelloError);

            this._messaging.ReceiveGoodbye -= new IQMessaging.ReceiveGoodbyeHandler(this.MessagingReceiveGoodbye);

            this._messaging.ReceiveGetNetworkInfoRequest -= new IQMessaging.ReceiveGetNetworkInfoRequestHandler(this.MessagingReceiveGetNetworkInfoRequest);

            this._messaging.ReceiveBridging -= new IQMessaging.ReceiveBridgingHandler(this._messaging_ReceiveBridging);
            this._messaging.ReceiveGetNetworkInfo -= new IQMessaging.ReceiveGetNetworkInfoHandler(this._messaging_ReceiveGetNetworkInfo);
        }
        #endregion

        #region ISupportTestDriver Members

        /// <summary>
        /// Runs a named test command and throws ArgumentException for unknown names or bad
        /// arguments. ReaddressDevices stops at the first pair that fails, and the pairs before it
        /// have already been sent. The bridging command sends twice: guaranteed to the node, then
        /// with flags 0 to address 0xFFFF.
        /// </summary>
        public bool ExecuteTestCmd(string cmd, params object[] args)
        {

            switch (cmd)
            {
                case "ReaddressDevices":
                    ushort[] oldAddress;
                    ushort[] newAddress;
                    ExecuteTestCmd_ReaddressDevicesValidateArgs(args, out oldAddress, out newAddress);
                    for (int I = 0; I < oldAddress.Length; I++)
                    {
                        // This call isn't waitable on the receiving end.
                        if (!this.ReaddressDevice(oldAddress[I], newAddress[I]))
                        {
                            return false;
                        }
                    }
                    break;

                case "SendHiQnetBridging":
                    ushort nodeID;
                    ushort time;
                    this.ExecuteTestCmd_SendHiQnetBridgingValidateArgs(args, out nodeID, out time);
                    // The bridging command does nothing when the node is not online, and still
                    // reports success.
                    OnlineNode node = this.GetOnlineNode(nodeID);
                    if (node != null)
                    {
                        this._messaging.SendHiQnetBridging(time, node.Guid, new IQNetAddress(nodeID), new IQNetAddress(this.NetworkPrefs.AppIQNetAddrInfo), FLAGS.IQMSGFLAG_GUARANTEED);
                        this._messaging.SendHiQnetBridging(time, node.Guid, new IQNetAddress(0xFFFF), new IQNetAddress(this.NetworkPrefs.AppIQNetAddrInfo), 0);
                    }
                    break;


                default:
                    throw new ArgumentException("ExecuteTestCmd: unsupported command");
            }
            return true;
        }

        /// <summary>
        /// Expects exactly two boxed int values. Unboxing a value of any other type, such as a
        /// boxed ushort, throws, and the exception is wrapped in an ArgumentException.
        /// </summary>
        private void ExecuteTestCmd_SendHiQnetBridgingValidateArgs(object[] args, out ushort nodeID, out ushort time)
        {
            if (args.Length != 2)
            {
                throw new ArgumentException("ExecuteTestCmd: ReaddressDevices takes 2 arguments");
            }

            try
            {
                nodeID = (ushort)((int)args[0]);
                time = (ushort)((int)args[1]);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("ExecuteTestCmd: SendHiQnetBridging takes nodeID and time", ex);
            }
        }

        /// <summary>
        /// Requires two ushort arrays of equal length with no index where the old and new addresses
        /// match. Two empty arrays pass, and the command then returns true without sending
        /// anything.
        /// </summary>
        private static void ExecuteTestCmd_ReaddressDevicesValidateArgs(object[] args, out ushort[] oldAddress, out ushort[] newAddress)
        {
            if (args.Length != 2)
            {
                throw new ArgumentException("ExecuteTestCmd: ReaddressDevices takes 2 arguments");
            }

            oldAddress = args[0] as ushort[];
            newAddress = args[1] as ushort[];

            if (oldAddress == null || newAddress == null)
            {
                throw new ArgumentException("ExecuteTestCmd: ReaddressDevices takes 2 arrays of ushorts");
            }

            if (oldAddress.Length != newAddress.Length)
            {
                throw new ArgumentException("ExecuteTestCmd: ReaddressDevices takes 2 equal-length arrays");
            }

            for (int i = 0; i < oldAddress.Length; i++)
            {
                if (oldAddress[i] == newAddress[i])
                {
                    throw new ArgumentException("ExecuteTestCmd: ReaddressDevices needs addresses to be different");
                }
            }
        }

        /// <summary>
        /// Copies _supportedTests into a new array assigned to the caller's reference, and always
        /// returns true.
        /// </summary>
        public bool ListTestCmds(ref string[] cmds)
        {
            cmds = new string[this._supportedTests.Length];
            for (int I = 0; I < this._supportedTests.Length; I++)
            {
                cmds[I] = this._supportedTests[I];
            }
            return true;
        }

        #endregion
    }
}
