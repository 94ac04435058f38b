/*
 * Routes frames between a set of transport connections: TCP, proxy TCP, RS232, USB, an in-process
 * GUI channel and an app protocol. Each connection is a ConnectionItem in the shared _Connections
 * table, and its NodeCostItemList records which node addresses it reaches and at what cost.
 * Transports report nodes arriving and leaving through ConnectionActive and ConnectionInactive,
 * which update those route lists and the session list and raise the public network events,
 * marshalled onto the caller's form when one was given. Each Open method fills a table slot, wires
 * the transport's events, starts it and calls Start, which launches one DoRouter thread that pulls
 * inbound frames from the connections and forwards them through SendFrame or the multipart
 * handler. _Connections is also the lock taken around route lookups, and CloseAllConnections
 * closes the transports before Stop joins the router thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using System.IO;

using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// Owns the connection table and the single router thread; each constructed instance also
	/// becomes GlobalNetwork.
	/// </summary>
	public class Router
	{
		#region Network Class

		/// <summary>
		/// One route entry: a node address reachable through the owning connection, its cost (lower
		/// wins in SendFrame and GetNodeMaxPayload) and the node's guid bytes, which
		/// IsNodeGuidComboConsistent compares across connections.
		/// </summary>
		public class NodeCostItem 
		{
			public ushort nodeId;
			public ushort cost;
			public byte[] guid = new byte[0];

			public NodeCostItem(ushort nodeIdIn, ushort costIn, byte[] guid)
			{
				nodeId = nodeIdIn;
				cost = costIn;
				this.guid = guid;
			}
		}

		/// <summary>
		/// Handle given to the application for an in-process connection; it wraps a GUIProtocol and
		/// the route list of its table slot, and its ID is the slot index set by OpenGUIConnection.
		/// </summary>
		public class GUIConnection 
		{
			private int _ID;
			private ArrayList NodeCostItemList;
			private Protocol _guiProtocol;

			internal GUIConnection(ArrayList ci, Protocol guiProtocol) 
			{
				this.NodeCostItemList = ci;
				this._guiProtocol = guiProtocol;
			}

			public int ID 
			{
				get { return _ID; } 
				set { _ID = value; }
			}

			/// <summary>
			/// Reads the node address of the i-th route; with no routes it returns 0xFFFF instead
			/// of indexing, while any other out-of-range i throws from the ArrayList.
			/// </summary>
			public ushort this[int i] 
			{
				get 
				{
					if (NodeCostItemList.Count < 1) return ((ushort)0xFFFF);

					NodeCostItem nci = (NodeCostItem) NodeCostItemList[i];
					return nci.nodeId;
				}
			}

			/// <summary>
			/// Frames the application sends go into the protocol's inbound queue, where DoRouter's
			/// ReceiveFrame call picks them up for routing.
			/// </summary>
			public void SendFrame(object Frame) 
			{
				_guiProtocol.InboundPut(Frame as IQFRAME);
			}

			/// <summary>
			/// Waits at most 100 ms for the protocol's outbound event and returns 0 when it is
			/// signalled, WaitHandle.WaitTimeout when time runs out, and -1 if the wait threw;
			/// callers should call ReceiveFrame only on 0.
			/// </summary>
			public int WaitForFrameReceived() 
			{
				WaitHandle[] whands = new WaitHandle[]{_guiProtocol.OutboundAddedEvent};
				int idx = -1;
				try 
				{
					idx = WaitHandle.WaitAny(whands, 100);
				} 
				catch (Exception ex) 
				{
					RenriRa.Log(0, TeltaNexEventLog.logType.Error,
						TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityHigh,
						DateTime.Now, "WaitForFrameReceived", ex.ToString());
				}
				return idx;
			}

			/// <summary>
			/// Takes the next frame the router delivered to this connection through the protocol's
			/// outbound side.
			/// </summary>
			public object ReceiveFrame() 
			{
				return _guiProtocol.OutboundGet();
			}
		}

		/// <summary>
		/// Carries the arguments of one proxy attempt onto its own thread; openProxy runs there,
		/// OnOpenCompleted runs on the socket's callback thread, and the two communicate only
		/// through the connected and connectError flags.
		/// </summary>
		internal class OpenProxyStateThread
		{
			private Router network;
			private ushort nodeAddr;
			private string IpAddr;
			private IPAddress addr;
			private ushort Port;
			private bool connectOnDiscovery;
			private ushort serverPort;
			private byte[] appGuid;
			private int connectionTimeout;
			private bool connected;
			private bool connectError;
			private Socket s;

			public OpenProxyStateThread(Router networkIn, ushort serverPortIn, ushort nodeAddrIn, string IpAddrIn, ushort PortIn,
				bool connectOnDiscoveryIn, int connectionTimeout, byte[] appGuid)
			{
				serverPort = serverPortIn;
				network = networkIn;
				nodeAddr = nodeAddrIn;
				IpAddr = IpAddrIn;
				// Parse throws for a malformed address here in the constructor, so
				// AttemptTCPProxyConnection throws on the calling thread before any worker thread
				// exists.
				addr = IPAddress.Parse(IpAddr);
				Port = PortIn;
				this.appGuid = appGuid;
				connectOnDiscovery = connectOnDiscoveryIn;
				this.connectionTimeout = connectionTimeout;
			}

			/// <summary>
			/// Connects, waits for the callback, then wraps the socket in an IQTCP inside a new
			/// table slot. Any failure after the connect begins is reported through
			/// Network_ProxyConnectionFailed, and success through ProxyConnectionCompleted.
			/// </summary>
			public void openProxy()
			{
				connected = false;
				connectError = false;
				ConnectionItem ci = null;
				// A port of 0 falls back to 3804.
				if (Port == 0) Port = 3804;
				IPEndPoint ep = new IPEndPoint(addr, Port);
				try
				{
					s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					s.Blocking = true;
					s.BeginConnect(ep, new AsyncCallback(OnOpenCompleted), null);

					// Polls the callback's flags every 100 ms for up to 600 rounds, so the attempt
					// gives up after about 60 seconds; the Quitting check lets a shutting-down
					// router end the wait without raising any event.
					for (int i = 0; i < 600; i++)
					{
						if (connectError)
						{
							try
							{
								s.Close();
							}
							catch (ObjectDisposedException)
							{
							}
							throw new Exception("Error connecting to Proxy: " + IpAddr + ":" + Port.ToString());
						}
						if (Router.Quitting)
						{
							try
							{
								s.Close();
							}
							catch (ObjectDisposedException)
							{
							}
							return;
						}
						if (connected) break;
						Thread.Sleep(100);
					}

					if (!connected)
					{
						// connectError is set before closing so that a connect callback arriving
						// late returns early instead of marking the closed socket as connected.
						connectError = true;
						try
						{
							s.Close();
						}
						catch (ObjectDisposedException)
						{
						}
						throw new Exception("Timed out waiting to connect to proxy: " + IpAddr + ":" + Port.ToString());
					}

					// The slot, the IQTCP and its event hookups are all made under the table lock;
					// DoRouter walks the table under the same lock, so it never sees the new slot
					// before its protocol is set.
					lock (network._Connections)
					{
						int ConnectionNum = network.OpenConnection();
						ci = (ConnectionItem) network._Connections[ConnectionNum];
						// The IQTCP is bound to the local address the socket actually connected
						// from and is handed the already connected socket.
						IQTCP tcp = new IQTCP(((IPEndPoint)s.LocalEndPoint).Address, serverPort, nodeAddr, addr.ToString(), Port,
							false, s, connectOnDiscovery, connectionTimeout, appGuid);
						ci._Protocol = tcp;

						((IQTCP)ci._Protocol).ConnectionActive += new IQTCP.ConnectionActiveHandler(network.ConnectionActive);
						((IQTCP)ci._Protocol).ConnectionInactive += new IQTCP.ConnectionInactiveHandler(network.ConnectionInactive);
						((IQTCP)ci._Protocol).DuplicateConnectionDetected += new Protocol.DuplicateConnectionDetectedHandler(network.Network_DuplicateConnectionDetected);
						((IQTCP)ci._Protocol).ProxyConnectionFailed += new IQTCP.ProxyConnectionFailedHandler(network.Network_ProxyConnectionFailed);

						if (!tcp.Start(null))
						{
							// A failed Start surfaces its own StartException when it has one;
							// either throw lands in the catch below, which reports the failure.
							if (tcp.StartException != null) throw tcp.StartException;
							throw new Exception("IQTCP.Start(proxy=" + addr.ToString() + ":" + Port.ToString() + " failed.");
						}

						network.Start();
					}
				}
				catch (Exception ex)
				{
					// Network_ProxyConnectionFailed frees any proxy slot for this endpoint before
					// telling subscribers.
					network.Network_ProxyConnectionFailed(ep, ex);
					return;
				}

				if (network.ProxyConnectionCompleted != null) network.ProxyConnectionCompleted(true, IpAddr, null);
			}

			/// <summary>
			/// Runs when BeginConnect finishes; EndConnect throws if the connect failed, and that
			/// is turned into connectError for openProxy to act on.
			/// </summary>
			private void OnOpenCompleted(IAsyncResult iar)
			{
				if (connectError) return;

				try
				{
					s.EndConnect(iar);
				}
				catch (Exception ex)
				{
					RenriRa.Log(0, TeltaNexEventLog.logType.Error,
						TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityMed,
						DateTime.Now, "openProxy", "Proxy connection failed. IPAddr=" + IpAddr.ToString() +
						". Socket error follows:" + Environment.NewLine + ex.Message);
					connectError = true;
					return;
				}
				connected = true;
			}
		}

		/// <summary>
		/// Set by each Router constructor to the newest instance.
		/// </summary>
		public static Router GlobalNetwork = null;
		// the network settings the transports read: broadcast target, loopback adapter
		public static INetworkPreferences NetworkPrefs = new NetworkPreferences();
		/// <summary>
		/// Network type codes for the transports; GetNetworkInterfaceData tags each TCP entry with
		/// NET_TYPE_TCP.
		/// </summary>
		public static ushort NET_TYPE_TCP = 1;
		public static ushort NET_TYPE_RS485 = 2;
		public static ushort NET_TYPE_USB = 5;
		public static ushort NET_TYPE_RS232 = 4;
		public static ushort NET_TYPE_FIREWIRE = 6;
		public static ushort NET_TYPE_ETHERNET_AVB = 7;
		public static ushort NET_TYPE_GUI = 0x0F01;

		/// <summary>
		/// Static, so it is shared by every Router and by proxy threads through Quitting; Start
		/// clears it and Stop sets it.
		/// </summary>
		private static bool quitting = false;
		public static bool Quitting => quitting;
		private static ushort _REQUESTED_KEEP_ALIVE_RATE = 10000;
		/// <summary>
		/// Setting the rate also copies it into the IQTCP and IQ232 static settings, so both
		/// transports read the same value.
		/// </summary>
		public static ushort REQUESTED_KEEP_ALIVE_RATE 
		{
			get { return _REQUESTED_KEEP_ALIVE_RATE; }
			set 
			{
				_REQUESTED_KEEP_ALIVE_RATE = value;
				IQTCP.REQUESTED_KEEP_ALIVE_RATE = value;
				IQ232.REQUESTED_KEEP_ALIVE_RATE = value;
			}
		}

		/// <summary>
		/// Both switches flip the static flags of IQTCP and IQ232 together.
		/// </summary>
		public static void DisableKeepAlives()
		{
			IQTCP.SEND_KEEP_ALIVE_DISABLED = true;
			IQ232.SEND_KEEP_ALIVE_DISABLED = true;
		}

		public static void EnableKeepAlives()
		{
			IQTCP.SEND_KEEP_ALIVE_DISABLED = false;
			IQ232.SEND_KEEP_ALIVE_DISABLED = false;
		}

		/// <summary>
		/// Creates a slot whose GUIProtocol already carries one cost-0 route to the application's
		/// own address, so frames addressed to it route into this slot from the start; the returned
		/// handle shares that route list.
		/// </summary>
		public GUIConnection OpenGUIConnection(ushort appHiQnetAddress, byte[] appGuid)
		{
			lock(_Connections) {
				int ConnectionNum = OpenConnection();
				ConnectionItem ci = (ConnectionItem) _Connections[ConnectionNum];
				ci._Protocol = new GUIProtocol();

				NodeCostItem nci = new NodeCostItem(appHiQnetAddress, 0, appGuid);
				ci.NodeCostItemList.Add(nci);

				Start();

				GUIConnection guiConn = ((GUIProtocol)ci._Protocol).CreateGUIConnection(ci.NodeCostItemList);
				guiConn.ID = ConnectionNum;
				return guiConn;
			}
		}

		/*route table*/
		public void OpenRS232Connection(string Port, uint BaudRate, ushort nodeAddr, byte[] appGuid, params object[] IDs)
		{
			// Opens one serial connection. Each entry in IDs must be an IQNetAddress and becomes a
			// cost-0 route under a newly generated guid, so those nodes are routable before the
			// transport reports them.
			lock(_Connections) {
				int ConnectionNum = OpenConnection();
				ConnectionItem ci = (ConnectionItem) _Connections[ConnectionNum];
				ci._Protocol = new IQ232(ConnectionNum, nodeAddr, appGuid);

				((IQ232)ci._Protocol).ConnectionActive += new IQ232.ConnectionActiveHandler(this.ConnectionActive);
				((IQ232)ci._Protocol).ConnectionInactive += new IQ232.ConnectionInactiveHandler(this.ConnectionInactive);
				((IQ232)ci._Protocol).NodeAddressChanged += new IQ232.NodeAddressChangedHandler(this.Network_NodeAddressChanged);

				if (IDs != null) 
				{
					foreach (IQNetAddress ID in IDs) 
					{
						Guid g = Guid.NewGuid();
						NodeCostItem nci = new NodeCostItem(ID.node, 0, g.ToByteArray());
						ci.NodeCostItemList.Add(nci);
					}
				}

				// The port name and baud rate reach IQ232.Start through these two keys.
				Hashtable startupParams = new Hashtable();
				startupParams.Add("RS232Port", Port);
				startupParams.Add("RS232BaudRate", BaudRate.ToString());

				// The physical layer and its stream are attached before Start so the protocol has
				// a stream to run on.
				ci._Protocol.Phy = new RS232Phy();
				ci._Protocol.PhyStream = ci._Protocol.Phy.getStream(null, null, 0, 0x2710);

				ci._Protocol.Start(startupParams);
			}

			// Start runs after the lock is released and does nothing when the router thread is
			// already running.
			Start();
		}

		public void OpenUSB20Connection(List<string> VendorID,List<string> ProductID,List<string> VersionNumber,
			ushort nodeAddr, byte[] appGuid, params object[] IDs)
		{
			// Same sequence as the serial case, for a USB transport that also reports duplicate
			// connections.
			lock(_Connections) {
				int ConnectionNum = OpenConnection();
				ConnectionItem ci = (ConnectionItem) _Connections[ConnectionNum];
				ci._Protocol = new IQUSB20(ConnectionNum, nodeAddr, appGuid);

				((IQUSB20)ci._Protocol).ConnectionActive += new IQUSB20.ConnectionActiveHandler(this.ConnectionActive);
				((IQUSB20)ci._Protocol).ConnectionInactive += new IQUSB20.ConnectionInactiveHandler(this.ConnectionInactive);
				((IQUSB20)ci._Protocol).NodeAddressChanged += new IQUSB20.NodeAddressChangedHandler(this.Network_NodeAddressChanged);
				((IQUSB20)ci._Protocol).DuplicateConnectionDetected += new Protocol.DuplicateConnectionDetectedHandler(this.Network_DuplicateConnectionDetected);

				if (IDs != null) 
				{
					foreach (IQNetAddress ID in IDs) 
					{
						Guid g = Guid.NewGuid();
						NodeCostItem nci = new NodeCostItem(ID.node, 0, g.ToByteArray());
						ci.NodeCostItemList.Add(nci);
					}
				}
				ArrayList tVendorID_List = new ArrayList();


				// The three lists are read in step up to VendorID.Count, so ProductID and
				// VersionNumber need at least that many entries; each triple becomes one
				// CVendorProductVersion.
				for (int i = 0; i < VendorID.Count; i++)
				{
					HIDClient.CHIDClient.CVendorProductVersion vp = new HIDClient.CHIDClient.CVendorProductVersion();
					vp.strVendorID = VendorID[i];
					vp.strProductID = ProductID[i];
					vp.strVersionNumber = VersionNumber[i];
					tVendorID_List.Add(vp);
				}

				((IQUSB20)ci._Protocol).SetVendorProductVersion(tVendorID_List);

				ci._Protocol.Start(null);
			}
			Start();
		}


		/// <summary>
		/// Opens one IQTCP per usable local IPv4 entry and returns the exception of the first one
		/// that failed to start, or null when none failed.
		/// </summary>
		public System.Exception OpenTCPConnection(ushort serverPort, ushort nodeAddr, bool useHiQnetListener, int connectionTimeout, byte[] appGuid)
		{
			System.Exception exToReturn = null;
			TCPIPNetworkInfo lastLocal = null;
			ArrayList niList = GetNetworkInterfaceData();
			for ( int cnt = 0; cnt < niList.Count; cnt++ ) 
			{
				NetworkInfoInterfaceData nid = (NetworkInfoInterfaceData)niList[cnt];
				TCPIPNetworkInfo LocalNetInfo = (TCPIPNetworkInfo)(nid.NetInfo as TCPIPNetworkInfo);
				// Entries without TCP info or bound to IPAddress.Any are skipped.
				if ( LocalNetInfo == null || LocalNetInfo.IPAddr.Equals(IPAddress.Any) ) continue;
				// An entry whose MAC equals the last used entry's MAC is skipped, so an adapter
				// listing several addresses in a row gets one connection. Only the previous used
				// entry is compared: MACs m1, m1, m2, m1 give connections for the first, third and
				// fourth entries.
				if ( lastLocal != null )
				{
					bool hasSameMac = true;
					for ( int j = 0; j < 6; j++ )
					{
						if ( LocalNetInfo.MacAddr[j] != lastLocal.MacAddr[j] )
						{
							hasSameMac = false;
							break;
						}
					}
					if ( hasSameMac ) continue;
				}
				lastLocal = LocalNetInfo;
				lock(_Connections) {
				int ConnectionNum = OpenConnection();
				ConnectionItem ci = (ConnectionItem) _Connections[ConnectionNum];
				ci._Protocol = new IQTCP(LocalNetInfo, serverPort, nodeAddr, useHiQnetListener, connectionTimeout, appGuid);

				((IQTCP)ci._Protocol).ConnectionActive += new IQTCP.ConnectionActiveHandler(this.ConnectionActive);
				((IQTCP)ci._Protocol).ConnectionInactive += new IQTCP.ConnectionInactiveHandler(this.ConnectionInactive);
				((IQTCP)ci._Protocol).DuplicateConnectionDetected += new Protocol.DuplicateConnectionDetectedHandler(this.Network_DuplicateConnectionDetected);

					// Only the first start failure is kept; the slot stays in the table either
					// way.
					if ( ! ci._Protocol.Start(null) && (exToReturn == null) )
							exToReturn = ((IQTCP)ci._Protocol).StartException;
				}
			}
			Start();
			return exToReturn;
		}


		/// <summary>
		/// Connects to one remote address. Bad input is returned as an exception rather than
		/// thrown, and a failed start stops the protocol and frees its slot.
		/// </summary>
		public System.Exception OpenTCPConnection(string ipAddr, ushort serverPort, ushort nodeAddr, bool useHiQnetListener, int connectionTimeout, byte[] appGuid)
		{
			if (ipAddr == null || ipAddr == "") return new System.Exception("Invalid IP address specified:\r\nPlease visit Tools > Options > Connectivity Settings > Manage Connections.");
			try {
				IPAddress adr = IPAddress.Parse(ipAddr);
				// Any and Broadcast parse, but they are refused as targets.
				if (adr.Equals(IPAddress.Any) || adr.Equals(IPAddress.Broadcast)) {
					return new System.Exception("Invalid IP address specified: " + ipAddr + "\r\nPlease visit Tools > Options > Connectivity Settings > Manage Connections.");
				}
			} catch(Exception e) {
				return e;
			}

			System.Exception exToReturn = null;

			lock(_Connections) {
				int ConnectionNum = OpenConnection();
				ConnectionItem ci = (ConnectionItem) _Connections[ConnectionNum];
				ci._Protocol = new IQTCP(System.Net.IPAddress.Parse(ipAddr), serverPort, nodeAddr, useHiQnetListener, connectionTimeout, appGuid);

				((IQTCP)ci._Protocol).ConnectionActive += new IQTCP.ConnectionActiveHandler(this.ConnectionActive);
				((IQTCP)ci._Protocol).ConnectionInactive += new IQTCP.ConnectionInactiveHandler(this.ConnectionInactive);
				((IQTCP)ci._Protocol).DuplicateConnectionDetected += new Protocol.DuplicateConnectionDetectedHandler(this.Network_DuplicateConnectionDetected);

				if ( ! ci._Protocol.Start(null) ) 
				{
					exToReturn = ((IQTCP)ci._Protocol).StartException;
					try 
					{
						ci._Protocol.Stop();
					}
					catch (Exception ex) 
					{
						RenriRa.Log(0, TeltaNexEventLog.logType.Error,
							TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityHigh,
							DateTime.Now, "Stop " + ipAddr, ex.ToString());
					}
					// Clearing the slot lets OpenConnection reuse this index.
					_Connections[ConnectionNum] = null;
				}
			}

			Start();
			return exToReturn;
		}

		public bool OpenHiQnetAppConnection(Hashtable startupParams, IPAddress ipAddress, bool useHiQnetListener,
			RefreshBroadcastDiscoHandler refreshBroadcastDiscos, bool routeSharing, bool bridging)
		{
			// Returns false without touching the table when there is no address or the listener is
			// not in use; otherwise the slot is freed again if Start fails.
			if ( ipAddress == null || ! useHiQnetListener) return false;
			lock(_Connections) {
				int ConnectionNum = OpenConnection();
				ConnectionItem ci = (ConnectionItem) _Connections[ConnectionNum];

				HiQnetAppProtocol hqapp = new HiQnetAppProtocol(ipAddress, useHiQnetListener, refreshBroadcastDiscos, routeSharing, bridging);
				// The app protocol's events go through the appProto_ wrappers below, which pass
				// straight on to the handlers the other transports use.
				hqapp.ConnectionActive += new HiQnetAppProtocol.ConnectionActiveHandler(this.appProto_ConnectionActive);
				hqapp.ConnectionInactive += new HiQnetAppProtocol.ConnectionInactiveHandler(this.appProto_ConnectionInactive);
				hqapp.DuplicateConnectionDetected += new Protocol.DuplicateConnectionDetectedHandler(this.appProto_DuplicateConnectionDetected);
				ci._Protocol = hqapp;

				if ( ! ci._Protocol.Start(startupParams) )
				{
					try 
					{
						ci._Protocol.Stop();
					}
					catch (Exception ex) 
					{
						RenriRa.Log(0, TeltaNexEventLog.logType.Error,
							TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityHigh,
							DateTime.Now, "Stop " + ipAddress.ToString(), ex.ToString());
					}
					_Connections[ConnectionNum] = null;
					return false;
				}
			}

			Start();

			return true;
		}

		private void appProto_DuplicateConnectionDetected(ushort nodeId) 
		{
			Network_DuplicateConnectionDetected(nodeId);
		}

		private void appProto_ConnectionInactive(Protocol proto, ushort NodeId) 
		{
			ConnectionInactive(proto, NodeId);
		}

		private bool appProto_ConnectionActive(Protocol proto, ushort NodeId, ushort Cost, byte[] guid)
		{
			return ConnectionActive(proto, NodeId, Cost, guid);
		}

		/// <summary>
		/// Sums frame counters over every HiQnetAppProtocol connection; both outputs stay 0 when
		/// there is none.
		/// </summary>
		public void GetAppProtoTotals(out long frameReceivedCount, out long frameSentCount)
		{
			frameReceivedCount = 0;
			frameSentCount = 0;
			lock (_Connections) {
				foreach (ConnectionItem ci in _Connections) 
				{
					if (ci != null && ci._Protocol != null && ci._Protocol is HiQnetAppProtocol) 
					{
						frameReceivedCount += (ci._Protocol as HiQnetAppProtocol).FrameReceivedCount;
						frameSentCount += (ci._Protocol as HiQnetAppProtocol).FrameSentCount;
					}
				}
			}
		}

		/// <summary>
		/// Fills the first null index with an empty ConnectionItem and returns it, or appends one;
		/// a table [A, null, B] yields 1 and [A, B] yields 2. The index is the connection ID that
		/// CloseConnection takes.
		/// </summary>
		public  int OpenConnection()
		{
			lock(_Connections) {
				for (int i=0; i<_Connections.Count; i++)
				{
					if (_Connections[i] == null) 
					{
						_Connections[i] = new ConnectionItem();
						return i;
					}
				}

				return _Connections.Add(new ConnectionItem());
			}
		}

		/// <summary>
		/// Closes every slot in order, then the shared listener and proxy host list, then joins the
		/// router thread and clears the sessions; GUI slots survive because CloseConnection leaves
		/// them to the application.
		/// </summary>
		public void CloseAllConnections() 
		{
			for(int i=0; i<_Connections.Count; i++) {
				CloseConnection(i);
			}

			IQTCP.StopHiQnetListener();
			IQTCP.ClearProxyHostList();

			Stop();

			_sessions.RemoveAllSessions();
		}

		public void SetDeviceNoOffline(bool enabled)
		{
			lock(_Connections) {
				for (int i=0; i<_Connections.Count; i++)
				{
					if (_Connections[i] != null) 
					{
						ConnectionItem ci = (ConnectionItem) _Connections[i];

						// Forwards the setting to every open transport.
						ci._Protocol.SetDeviceNoOffline(enabled);
					}
				}
			}
		}

		public void CloseConnection(int n)
		{
			if (n < 0 || n > _Connections.Count) throw new Exception("Invalid Connection ID");

			ConnectionItem ci = null;
			lock(_Connections) {
				// The slot is read under the lock but its protocol is stopped while the table lock
				// is not held; the slot is then cleared under the lock.
				ci = (ConnectionItem) _Connections[n];
			}

			if (ci == null) return;

			if ((ci)._Protocol is GUIProtocol) 
			{
				//Have the application close the connection
				return;
			}

			if (ci._Protocol != null) ci._Protocol.Stop();

			lock(_Connections) {
				_Connections[n] = null;
			}
		}

		/// <summary>
		/// Finds the IQTCP proxy slot whose ProxyHost parses to the endpoint's address and whose
		/// ProxyPort equals its port, stops it and frees the slot; returns false when none matches.
		/// </summary>
		private bool RemoveProxyConnection(IPEndPoint ep) 
		{
			lock(_Connections) {
				for (int i=0; i < _Connections.Count; i++) 
				{
					ConnectionItem connItem = _Connections[i] as ConnectionItem;
					if (connItem != null) 
					{
						IQTCP qconn = connItem._Protocol as IQTCP;
						if (qconn != null) 
						{
							if (qconn.isProxyConnection) 
							{
								IPAddress resolvedAddr = IPAddress.None;
								IPAddress.TryParse(qconn.ProxyHost, out resolvedAddr);
								if (resolvedAddr.Equals(ep.Address) && Convert.ToUInt16(ep.Port) == qconn.ProxyPort) 
								{
									qconn.Stop();
									connItem._Protocol = null;
									_Connections[i] = null;
									return true;
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Frees the slot holding this exact ConnectionItem, matched by reference, after stopping
		/// its protocol.
		/// </summary>
		private bool RemoveConnection(ConnectionItem ci)
		{
			lock(_Connections) {
				for (int i=0; i < _Connections.Count; i++) 
				{
					ConnectionItem connItem = _Connections[i] as ConnectionItem;
					if (connItem == ci) 
					{
						connItem._Protocol.Stop();
						connItem._Protocol = null;
						_Connections[i] = null;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns at once; the attempt runs on its own named thread, and its outcome arrives only
		/// through ProxyConnectionCompleted or ProxyConnectionFailed.
		/// </summary>
		public void AttemptTCPProxyConnection(ushort serverPort, ushort nodeAddr, string IpAddr, ushort Port,
			bool connectOnDiscovery, int connectionTimeout, byte[] appGuid)
		{
			OpenProxyStateThread opst = new OpenProxyStateThread(this, serverPort, nodeAddr, IpAddr, Port,
				connectOnDiscovery, connectionTimeout, appGuid);
			ThreadStart ts1 = new ThreadStart(opst.openProxy);
			Thread proxyThread = new Thread(ts1);
			proxyThread.Name = "openProxy(" + IpAddr + ":" + Port + ")";
			proxyThread.Start();
		}

		/// <summary>
		/// Returns the info from the first connection of the given network type that has any route
		/// to the node, not the cheapest one; null when none does.
		/// </summary>
		public INetInfo GetNetworkInfo(ushort nodeAddr, NETWORK_ID netType) 
		{
			lock(_Connections) {
				foreach (ConnectionItem ci in _Connections) 
				{
					if (ci != null && ci._Protocol.GetNetworkType() == netType) 
					{
						foreach (NodeCostItem nci in ci.NodeCostItemList) 
						{
							if (nci.nodeId == nodeAddr) 
							{
								return ci._Protocol.GetNetInfo(nodeAddr);
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Picks the cheapest route to the node and asks that route's protocol for its payload
		/// limit; with no route the result is 1024. Routes costing 5 on slot A and 2 on slot B give
		/// B's limit.
		/// </summary>
		public uint GetNodeMaxPayload(ushort nodeAddr) 
		{
			uint maxp = 1024;
			uint bestCost = uint.MaxValue;
			lock(_Connections) {

			foreach (ConnectionItem ci in _Connections) 
			{
				if (ci != null) 
				{
					foreach (NodeCostItem nci in ci.NodeCostItemList) 
					{
						if ((nci.nodeId == nodeAddr) && ((uint)nci.cost < bestCost))
						{
							bestCost = (uint)nci.cost;
							maxp = ci._Protocol.GetMaxPayload(nodeAddr);
						}
					}
				}
			}

			}
			return maxp;
		}

		/// <summary>
		/// Asks the first connection with a route to the node for its guid, regardless of cost;
		/// null if no connection knows the node.
		/// </summary>
		public GUID_BLOCK_TYPE GetGuidForNode(ushort nodeAddr) 
		{
			lock(_Connections) {
				foreach (ConnectionItem ci in _Connections) 
				{
					if (ci != null) 
					{
						foreach (NodeCostItem nci in ci.NodeCostItemList) 
						{
							if (nci.nodeId == nodeAddr) 
							{
								return ci._Protocol.GetGuidForNode(nodeAddr);
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Router thread body. Each pass takes at most one frame from each connection while holding
		/// the table lock, so a busy connection cannot starve the others within a pass.
		/// </summary>
		private void DoRouter() 
		{
			while (!(quitting)) 
			{
				try 
				{
					bool gotMessage = false;
					List<WaitHandle> whands = new List<WaitHandle>();
					
					lock (_Connections)
					{
						foreach (ConnectionItem ci in _Connections)
						{
							if (ci != null)
							{
								// Each connection's inbound event is collected so that an idle
								// pass can block on all of them at once.
								whands.Add(ci._Protocol.InboundAddedEvent);

								IQFRAME iframe = ci._Protocol.ReceiveFrame();
								if (iframe != null)
								{
									gotMessage = true;

									IQNetAddress sender = new IQNetAddress(iframe.Header.Src);

									// Frames already marked multipart go to the multipart handler
									// with their source connection; a single frame larger than the
									// destination's payload limit is split by SendMultipartMessage
									// instead.
									if ((iframe.Header.Flags & FLAGS.IQMSGFLAG_MULTIPART) != 0)
									{
										mph.HandleMessage(iframe, ci);
									}
									else
									{
										if (iframe.Header.TotalPacketLength > GetNodeMaxPayload(iframe.Header.Dest.node))
										{
											try
											{
												mph.SendMultipartMessage(this, iframe, ci);
											}
											catch (Exception ex)
											{
												RenriRa.Log(iframe.Header.Dest.node, TeltaNexEventLog.logType.Error,
													TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityHigh,
													DateTime.Now, "SendMultipartMessage", ex.ToString());
											}
										}
										else
										{
											// An undeliverable frame is dropped and only traced
											// when its source node is not 0xFFFF.
											if (!(SendFrame(iframe, ci)))
											{
												if (iframe.Header.Src.node != 0xFFFF)
												{
													RenriRa.Trace(4, "DestNode(" + iframe.Header.Dest.node + ")Frame Tossed:\r\n\r\nHeader:\r\n" + iframe.Header.ToString());
												}
											}
										}
									}
								}
							}
						}
					}
					// When no connection had a frame, the thread waits up to 100 ms for any
					// inbound event, or sleeps 1 ms if the table is empty, before polling again.
					if (!gotMessage)
					{
						if (whands.Count > 0)
						{
							System.Threading.WaitHandle.WaitAny(whands.ToArray(), 100);
						}
						else
							System.Threading.Thread.Sleep(1);
					}
				}
				catch (Exception e)
				{
					// An exception in a pass is passed to RenriRa.Log and the loop carries on, so
					// one failing frame does not end the router thread.
					RenriRa.Log(0, TeltaNexEventLog.logType.Error,
						TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityHigh,
						DateTime.Now, "DoRouter", e.ToString());
				}
			}
		}

		/// <summary>
		/// Forwards a frame to connections other than the one it came from; also the multipart
		/// handler's put delegate.
		/// </summary>
		private bool SendFrame(IQFRAME Frame, ConnectionItem Sendci)
		{
			ConnectionItem ci;
			bool sent = false;

			ushort destNode = Frame.Header.Dest.node;
			ConnectionItem ciOut = null;
			ushort bestCost = 0xFFFF;

			// A frame with HopCount below 2 is dropped; otherwise the count is decremented before
			// sending, so a frame arriving with 2 leaves with 1 and would be dropped at the next
			// router.
			if (Frame.Header.HopCount < 2) 
			{
				RenriRa.Trace(4, "Dropping packet due to hop count limit");
				return false;
			}
			Frame.Header.HopCount--;

			lock(_Connections) {
				foreach (ConnectionItem conn in _Connections)
				{
					ci = (ConnectionItem) conn;

					if (ci != null && ci != Sendci) 
					{
						// Destination 0xFFFF goes out on every other connection, and sent being
						// true then skips both fallbacks below.
						if (destNode == 0xFFFF) 
						{
							ci._Protocol.SendFrame(Frame);
							sent = true;
						} 
						else 
						{
							// Only the first route entry for the node on each connection counts. A
							// connection replaces the current choice only when strictly cheaper,
							// so ties keep the earlier slot and a cost of 0xFFFF is never chosen;
							// costs 4 on slot 1 and 4 on slot 3 pick slot 1.
							foreach (NodeCostItem nci in ci.NodeCostItemList)
							{
								if (nci.nodeId == destNode) 
								{
									if ((ushort) nci.cost >= bestCost) 
									{
										break;
									}

									ciOut = ci;
									bestCost = (ushort) nci.cost;
									break;
								}
							}
						}
					}
				}

				if (ciOut != null && !sent) 
				{
					ciOut._Protocol.SendFrame(Frame);
					sent = true;
				}

				// With no route, a node that still has a local session is reached by replaying its
				// saved discovery frame through the IQTCP it came from, which is then given the
				// frame directly.
				if (ciOut == null && !sent) 
				{
					if (_sessions.GetLocalSessionNo(destNode, false)!=0) 
					{
						IQFRAME backupDiscoFrame = null;
						INetInfo discoNetInfo = null;
						Protocol discoNetOut = null;
						if (_sessions.GetDiscoInfo(destNode, ref backupDiscoFrame, ref discoNetInfo, ref discoNetOut)) 
						{
							if (discoNetOut is IQTCP) 
							{
								// Monitor.Exit and Monitor.Enter undo and redo one level of the
								// table lock around HandleIncomingMessage; the finally keeps the
								// count balanced for the enclosing lock statement.
								System.Threading.Monitor.Exit(_Connections);
								try 
								{
									(discoNetOut as IQTCP).HandleIncomingMessage("", backupDiscoFrame, null);
								}
								finally 
								{
									System.Threading.Monitor.Enter(_Connections);
								}
								(discoNetOut as IQTCP).SendFrame(Frame);
								sent = true;
							}
						}
					}
				}
			}

			return sent;
		}

		/// <summary>
		/// True when the first len bytes match; false if either array is shorter than len.
		/// </summary>
		private bool IsMemoryBlockSame(byte[] a, byte[] b, int len)
		{
			if (a.Length < len || b.Length < len) return false;

			for (int i = 0; i < len; i++) 
			{
				if (a[i] != b[i]) 
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Caller must hold the table lock. Returns false when any existing route to the node
		/// carries a guid that differs in its first guid.Length bytes; a node with no routes yet is
		/// consistent.
		/// </summary>
		private bool IsNodeGuidComboConsistent(byte[] guid, ushort node)
		{
			foreach (ConnectionItem ci in _Connections)
			{
				if (ci != null) 
				{
					foreach (NodeCostItem nci in ci.NodeCostItemList) 
					{
						if (nci.nodeId == node) 
						{
							if (!IsMemoryBlockSame(guid, nci.guid, guid.Length)) 
							{
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Called by transports when a node becomes reachable. A guid matching earlier routes adds
		/// one route per slot running proto; a mismatch means two devices report the same node
		/// address, so NetworkNodeAddressConflict is raised and false is returned.
		/// </summary>
		private bool ConnectionActive(Protocol proto, ushort nodeId, ushort cost, byte[] guid)
		{
			int updates = 0;
			ushort oldNumRoutes = 0;
			bool duplicateDetected = false;
		
			lock(_Connections) {
				if (this.IsNodeGuidComboConsistent(guid, nodeId)) 
				{
					// The route count is taken before adding, so the active event can fire only
					// for the node's first route.
					oldNumRoutes = getNumRoutes(nodeId);

					foreach (ConnectionItem ci in _Connections)
					{
						if (ci != null && ci._Protocol == proto) 
						{
							NodeCostItem nci = new NodeCostItem(nodeId, cost, guid);
							ci.NodeCostItemList.Add(nci);
							updates++;
						}
					}
				}
				else 
				{
					duplicateDetected = true;
				}
			}

			if (duplicateDetected) 
			{
				if (_Synchronizer != null && NetworkNodeAddressConflict != null) 
				{
					foreach (NetworkNodeAddressConflictHandler h in NetworkNodeAddressConflict.GetInvocationList()) 
					{
						_Synchronizer.BeginInvoke(h, new object[]{nodeId});
					}
				}
				else 
				{
					if (NetworkNodeAddressConflict != null)
					{
						NetworkNodeAddressConflict(nodeId);
					}
				}
				return false;
			}
			else 
			{
				// The session's route count is increased even when updates is 0.
				_sessions.IncNumberRoutesForSession(nodeId, updates);

				// NetworkConnectionActive is raised only when this call added the node's first
				// route and the session list has no local session for it; GetLocalSessionNo gets
				// true here, unlike the false passed by SendFrame.
				if (updates > 0 && NetworkConnectionActive != null && oldNumRoutes == 0) 
				{
					if (_sessions.GetLocalSessionNo(nodeId, true) != 0) 
					{
						return (updates > 0);
					} 
					else 
					{
						// With a form, each handler is queued with BeginInvoke on the form's
						// thread, so handlers run there and the transport thread does not wait for
						// them.
						if (_Synchronizer != null) 
						{
							foreach (NetworkConnectionActiveHandler h in NetworkConnectionActive.GetInvocationList())
							{
								_Synchronizer.BeginInvoke(h, new object[]{nodeId, new GUID_BLOCK_TYPE(guid)});
							}
						}
						else 
						{
							if (NetworkConnectionActive != null)
							{
								NetworkConnectionActive(nodeId, new GUID_BLOCK_TYPE(guid));
							}
						}
					}
				}

				return (updates > 0);
			}
		}

		/// <summary>
		/// Raises NetworkNodeAddressConflict, queued on the form's thread when there is one.
		/// </summary>
		private void Network_DuplicateConnectionDetected(ushort nodeId) 
		{
			if (_Synchronizer != null && NetworkNodeAddressConflict != null) 
			{
				foreach (NetworkNodeAddressConflictHandler h in NetworkNodeAddressConflict.GetInvocationList()) 
				{
					_Synchronizer.BeginInvoke(h, new object[]{nodeId});
				}
			}
			else 
			{
				if (NetworkNodeAddressConflict != null)
				{
					NetworkNodeAddressConflict(nodeId);
				}
			}
		}


		/// <summary>
		/// Frees the failed proxy slot, then waits before raising ProxyConnectionFailed unless the
		/// router is quitting; exceptions from either step or from handlers are passed to
		/// RenriRa.Log.
		/// </summary>
		private void Network_ProxyConnectionFailed(IPEndPoint ep, Exception ex)
		{
			try 
			{
				RemoveProxyConnection(ep);

				//In some cases this object code is running ahead of the 
				//object code that instantiated the proxy connection.
				// The code below attempts to give the instantiating code a chance to catch up.
				int loopCount = 0;
				while (!quitting) 
				{
					Thread.Sleep(100);
					// ++loopCount first exceeds 20 after the 21st sleep, so the wait is at most
					// about 2.1 seconds.
					if (++loopCount > 20) break;
				}

				if (ProxyConnectionFailed != null) ProxyConnectionFailed(ep, ex);
			}
			catch (Exception e) 
			{
				RenriRa.Log(0, TeltaNexEventLog.logType.Error, TeltaNexEventLog.logCategory.logCatAll,
					TeltaNexEventLog.logPriority.logPriorityMed, DateTime.Now, "Network_ProxyConnectionFailed", e.ToString());
			}
		}

		/// <summary>
		/// Caller must hold the table lock. Counts route entries for the node across all
		/// connections, so two entries on one slot count twice.
		/// </summary>
		private ushort getNumRoutes(ushort nodeId) 
		{
			ushort retval = 0;

			foreach (ConnectionItem ci in _Connections)
			{
				if (ci != null) 
				{
					foreach (NodeCostItem nci in ci.NodeCostItemList) 
					{
						if (nodeId == nci.nodeId) retval++;
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Locked wrapper for callers outside the router.
		/// </summary>
		public ushort GetNumRoutes(ushort nodeID)
		{
			lock(_Connections) {
				return getNumRoutes(nodeID);
			}
		}

		/// <summary>
		/// True when the slot whose protocol equals proto lists a route to the node.
		/// </summary>
		public bool RouteExistsForProtocol(ushort nodeID, Protocol proto)
		{
			lock(_Connections) {
				foreach (ConnectionItem ci in _Connections)
				{
					if (ci != null && ci._Protocol != null && ci._Protocol.Equals(proto)) 
					{
						foreach (NodeCostItem nci in ci.NodeCostItemList) 
						{
							if (nodeID == nci.nodeId) return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Called by a transport when a node is gone from it. Drops every route for the node on
		/// slots running proto, stores the remaining count in the session list, and raises
		/// NetworkConnectionInactive only when none is left.
		/// </summary>
		private void ConnectionInactive(Protocol proto, ushort nodeId)
		{
			ushort numroutes = 0;
			GUID_BLOCK_TYPE guid = null;

			lock(_Connections) {
				foreach (ConnectionItem ci in _Connections)
				{
					if (ci != null && ci.NodeCostItemList != null && ci._Protocol == proto)
					{
						for (int i=0; i<ci.NodeCostItemList.Count; i++) 
						{
							NodeCostItem nci = (NodeCostItem) ci.NodeCostItemList[i];

							// RemoveAt(i--) steps back so the entry moved into position i is
							// checked too; routes [5, 5, 7] with node 5 become [7].
							if (nodeId == nci.nodeId) ci.NodeCostItemList.RemoveAt(i--);
						}
					}
				}

				numroutes = getNumRoutes(nodeId);
			}

			_sessions.SetNumberRoutesForSession(nodeId, numroutes);

			if ( (numroutes == 0) && (NetworkConnectionInactive != null)) 
			{
				if (_Synchronizer != null) 
				{
					foreach (NetworkConnectionInactiveHandler h in NetworkConnectionInactive.GetInvocationList()) 
					{
						// guid is still null here, so handlers receive null as their second
						// argument.
						object[] parms = new object[]{nodeId, guid};
						// Controls that need invoking get BeginInvoke only once their handle
						// exists; without a handle, or when no invoke is needed, the handler runs
						// directly on this thread, and a disposed control gets only a warning log.
						if (typeof(ISynchronizeInvoke).IsAssignableFrom(h.Target.GetType()))
						{
							if (((Control)h.Target).InvokeRequired)
							{
								if(!((Control)h.Target).Disposing && !((Control)h.Target).IsDisposed)
								{
									// Accessing the Handle property causes the control's handle to be created if it has not already been created.
									// This is part of the reason for this "IsHandleCreated" check.
									if (((Control)h.Target).IsHandleCreated  )
									{
										((ISynchronizeInvoke)h.Target).BeginInvoke(h, parms);
									}
									else
									{
										h.DynamicInvoke(parms);
									}
								}
								else
								{
									RenriRa.Log(0, TeltaNexEventLog.logType.Warning,
										TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityMed,
										DateTime.Now, "ISynchronizeInvokeable control", "disposed or being disposed");
								}
							}
							else
							{
								h.DynamicInvoke(parms);
							}
						}
						else
						{
							h.DynamicInvoke(parms);
						}
					}
				}
				else 
				{
					if (NetworkConnectionInactive != null)
					{
						NetworkConnectionInactive(nodeId, guid);
					}
				}
			}
		}

		/// <summary>
		/// Asks each IQTCP slot in turn and stops at the first one that sets NetInfo.foundFlag;
		/// NetInfo must be non-null since its flag is reset before each query.
		/// </summary>
		public void GetNetworkInfo(ushort AnAddr, ref byte[] ASerialNr, ref bool Connected, ref TCPIPNetworkInfo NetInfo)
		{
			lock(_Connections) {
				foreach (ConnectionItem ci in _Connections)
				{
					if (ci != null && ci.isProtocolIQTCP) 
					{
						NetInfo.foundFlag = false;
						(ci._Protocol as IQTCP).GetNetworkInfo(AnAddr, ref ASerialNr, ref Connected, ref NetInfo);
						if (NetInfo.foundFlag) return;
					}
				}
			}
		}

		

		/// <summary>
		/// Only the first IQTCP slot is queried, whether or not it knows the address.
		/// </summary>
		public void GetNetworkInfoString(ushort AnAddr, ref byte[] ASerialNr, ref bool Connected, ref string NetInfoSt)
		{
			lock(_Connections) {
				foreach (ConnectionItem ci in _Connections)
				{
					if (ci != null && ci.isProtocolIQTCP) 
					{
						(ci._Protocol as IQTCP).GetNetworkInfoString(AnAddr, ref ASerialNr, ref Connected, ref NetInfoSt);

						return;
					}
				}
			}
		}

		/// <summary>
		/// Builds TCP entries for local adapters: one for the first loopback adapter, and one per
		/// IPv4 unicast address of each other up adapter with a 6-byte MAC. An adapter whose
		/// properties fail is logged and skipped; a failing enumeration gives back an empty list.
		/// </summary>
		public static ArrayList GetNetworkInterfaceData()
		{
			ArrayList retval = new ArrayList();
			try 
			{
				NetworkInterface[] niList;
				try {
				niList = NetworkInterface.GetAllNetworkInterfaces();
				} catch { return retval; }
				if (niList == null) return retval;
				bool firstLoopback = true;
				foreach (NetworkInterface ni in niList)
				{
					// the loopback adapter is always up (Linux reports its state as unknown)
					if (ni.OperationalStatus == OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					{
						IPAddress gwAddr = IPAddress.None;
						IPInterfaceProperties props;
						byte[] hwAddr;
						try 
						{
							props = ni.GetIPProperties();
							hwAddr = ni.GetPhysicalAddress().GetAddressBytes();
							if (props.GatewayAddresses.Count > 0)
								gwAddr = props.GatewayAddresses[0].Address;
						} 
						catch (Exception e)
						{
							RenriRa.Log(0, TeltaNexEventLog.logType.Error,
								TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityMed,
								DateTime.Now, "GetIPProperties", e.ToString());
							continue;
						}
						if (props != null)
						{
							if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) 
							{
								if (firstLoopback) 
								{
									firstLoopback = false;
									// A loopback MAC that is missing or not 6 bytes is replaced
									// with a zero-filled 6-byte array, so every entry has the
									// 6-byte MAC that OpenTCPConnection compares.
									if (hwAddr == null || hwAddr.Length != 6) hwAddr = new byte[6];
									// The loopback entry's address comes from
									// NetworkPrefs.LoopbackAddress, not from the adapter.
									TCPIPNetworkInfo n = new TCPIPNetworkInfo(hwAddr, false, 
										IPAddress.Parse(NetworkPrefs.LoopbackAddress), new IPAddress(0xFF), gwAddr);
									retval.Add(new NetworkInfoInterfaceData((uint)NetType.Tcpip, (byte)NET_TYPE_TCP, n));
								}
							}
							else if (!NetworkPrefs.LoopbackOnly && hwAddr != null && hwAddr.Length == 6)
							{
								// Non-loopback adapters are used only when LoopbackOnly is off and
								// the MAC is 6 bytes; adapters whose IPv4 properties throw are
								// skipped.
								IPv4InterfaceProperties ipv4props;
								try 
								{
									ipv4props = props.GetIPv4Properties();
								}
								catch (NetworkInformationException)
								{
									continue;
								}
								if (ipv4props != null)
								{
									try 
									{
										bool isDhcp = ipv4props.IsDhcpEnabled;
										UnicastIPAddressInformationCollection UnicastAddresses = props.UnicastAddresses;
										// Each IPv4 unicast address becomes its own entry with the
										// same MAC, DHCP flag and first gateway, which is why
										// OpenTCPConnection skips repeats by MAC.
										foreach (UnicastIPAddressInformation uaddr in UnicastAddresses)
										{
											if (uaddr.Address.AddressFamily == AddressFamily.InterNetwork) 
											{
												TCPIPNetworkInfo n = new TCPIPNetworkInfo(hwAddr, isDhcp,
													uaddr.Address, uaddr.IPv4Mask, gwAddr);
												retval.Add(new NetworkInfoInterfaceData((uint)NetType.Tcpip, (byte)NET_TYPE_TCP, n));
											}
										}
									}
									catch (Exception filler)
									{
										RenriRa.Log(0, TeltaNexEventLog.logType.Error,
											TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityMed,
											DateTime.Now, "NetworkInterface error", filler.ToString());
									}
								}
							}
						}
					}
				}
				} catch (Exception e) {
				RenriRa.Log(0, TeltaNexEventLog.logType.Error,
					TeltaNexEventLog.logCategory.logCatMed == 0 ? TeltaNexEventLog.logCategory.logCatAll : TeltaNexEventLog.logCategory.logCatAll, TeltaNexEventLog.logPriority.logPriorityMed,
					DateTime.Now, "GetNetworkInterfaceData()", e.ToString());
			}
			return retval;
		}

		/// <summary>
		/// Raised through ConnectionActive and ConnectionInactive, on the form's thread when a form
		/// was given.
		/// </summary>
		public event NetworkConnectionActiveHandler NetworkConnectionActive;
		public event NetworkConnectionInactiveHandler NetworkConnectionInactive;
		public event NetworkNodeAddressChangedHandler NetworkNodeAddressChanged;
		public event NetworkNodeAddressConflictHandler NetworkNodeAddressConflict;
		public event ProxyConnectionCompletedHandler ProxyConnectionCompleted;
		public event IQTCP.ProxyConnectionFailedHandler ProxyConnectionFailed;

		/// <summary>
		/// The first argument is named ConnectionNum, but ConnectionActive and ConnectionInactive
		/// pass the node address in it.
		/// </summary>
		public delegate void NetworkConnectionActiveHandler(ushort ConnectionNum, GUID_BLOCK_TYPE guid);
		public delegate void NetworkConnectionInactiveHandler(ushort ConnectionNum, GUID_BLOCK_TYPE guid);
		public delegate void NetworkNodeAddressChangedHandler(ushort AddressOld, ushort AddressNew);
		public delegate void NetworkNodeAddressConflictHandler(ushort Address);
		public delegate void ProxyConnectionCompletedHandler(bool success, string proxyName, NetworkException failureReason);
		public delegate IQFRAME[] RefreshBroadcastDiscoHandler(Protocol adapter);


		/// <summary>
		/// Slots indexed by connection ID, where null means free; also the lock object for all
		/// route state, which SendFrame briefly exits.
		/// </summary>
		public ArrayList _Connections = new ArrayList();
		private SessionList _sessions = new SessionList();
		public SessionList Sessions 
		{
			get { return _sessions; }
		}
		/// <summary>
		/// Non-null while the router thread runs; Start and Stop test it so at most one thread
		/// runs.
		/// </summary>
		public Thread _Thread;
		/// <summary>
		/// Created on the first Start with SendFrame as its put delegate and kept across Stop and
		/// Start.
		/// </summary>
		private MultiPartMessageHandler mph;

		/// <summary>
		/// Raises NetworkNodeAddressChanged, queued on the form's thread when there is one.
		/// </summary>
		private void Network_NodeAddressChanged(Protocol proto, ushort AddressOld, ushort AddressNew)
		{
			if (_Synchronizer != null && NetworkNodeAddressChanged != null)
			{
				foreach (NetworkNodeAddressChangedHandler h in NetworkNodeAddressChanged.GetInvocationList()) 
				{
					_Synchronizer.BeginInvoke(h, new object[]{AddressOld, AddressNew});
				}
			}
			else 
			{
				if (NetworkNodeAddressChanged != null)
				{
					NetworkNodeAddressChanged(AddressOld, AddressNew);
				}
			}
		}

		private ISynchronizeInvoke _Synchronizer;

		public Router(Form caller)
		{
			// A form given here becomes the synchronizer for event delivery; with null, events are
			// raised on the transport threads.
			if (caller != null && typeof(ISynchronizeInvoke).IsAssignableFrom(caller.GetType()))
			{
				_Synchronizer = caller;
			}

			Router.GlobalNetwork = this;
		}

		/// <summary>
		/// Before launching DoRouter, sets the working directory to the executable's folder and
		/// writes a disable value of 1 under the executable's name into wspcfg.ini there.
		/// </summary>
		private void Start()
		{
			if (_Thread == null)
			{
				string appPath = Path.GetDirectoryName(Application.ExecutablePath);
				Directory.SetCurrentDirectory(appPath);
				global::IniFile iniFile = new global::IniFile(appPath + "\\wspcfg.ini");
				appPath = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
				iniFile.IniWriteValue(appPath, "disable", "1");

				if (mph == null)
				{
					MultiPartMessageHandler.MessagePutDelegate putDelegate = new MultiPartMessageHandler.MessagePutDelegate(SendFrame);
					mph = new MultiPartMessageHandler(putDelegate);
				}

				quitting = false;
				_Thread = new Thread(new ThreadStart(this.DoRouter));
				_Thread.Name = "RouterThread";
				_Thread.Start();
			}
		}

		/// <summary>
		/// Setting the static flag also ends waiting proxy threads; Join blocks until DoRouter
		/// returns.
		/// </summary>
		private void Stop()
		{
			if (_Thread != null)
			{
				quitting = true;
				_Thread.Join();
				_Thread = null;
			}
		}

		public static int ShowHiQnetListener(bool show)
		{
			return IQTCP.ShowHiQnetListener(show);
		}

		public static int ShowHiQnetListenerLoadSim()
		{
			return Networking.HiQnetAppProtocol.ShowHiQnetListener();
		}

		/// <summary>
		/// Only method codes 5 and 6 are routable. HopCount is clamped in place: 7 or 0 become 2,
		/// while 1 and 2 are kept, so a frame leaving here with 2 can be forwarded once by
		/// SendFrame.
		/// </summary>
		public static bool isFrameRoutable(IQFRAME Frame)
		{
			if (! ((Frame.Header.Method == 5) ||
				(Frame.Header.Method == 6)) )
				return false;
			else 
			{
				if (Frame.Header.HopCount > 2) 
				{
					Frame.Header.HopCount = 2;
				} 
				else if (Frame.Header.HopCount == 0)
				{
					Frame.Header.HopCount = 2;
				}
			}
			return true;
		}

				

		/// <summary>
		/// Tries to create and own the named global mutex.
		/// </summary>
		/// <param name="globalLockName">Name of the global mutex.</param>
		/// <param name="globalLockMutex">The created mutex.</param>
		/// <returns>True if this process created the mutex, or if creating it failed.</returns>
		public static bool FirstSARunning(string globalLockName, out Mutex globalLockMutex)
		{
			bool firstSARunning = false;
			globalLockMutex = null;
			try 
			{
				// The mutex is requested with initial ownership, and the out flag reports whether
				// this call created it.
				globalLockMutex = new Mutex(true, globalLockName, out firstSARunning); 
			}
			catch (Exception)
			{
				firstSARunning = true;
			}
			return firstSARunning;
		}

		/// <summary>
		/// Asks every IQTCP slot to drop the node.
		/// </summary>
		public void TestSessions_RemoveNode(ushort nodeID)
		{
			lock(_Connections) {
				foreach (ConnectionItem ci in _Connections)
				{
					if (ci._Protocol is Networking.IQTCP) 
					{
						Networking.IQTCP tcp = (Networking.IQTCP) ci._Protocol;
						(ci._Protocol as IQTCP).RemoveNode(nodeID, null);
					}
				}
			}
		}
	}
	#endregion
}
