/*
 * Implements the TCP/IP transport for the node network as a Protocol. Each IQTCP instance is tied
 * to one local NIC address, or to a proxy host reached over that NIC, and several instances can
 * run side by side; the static ExtentSet tracks the running ones. Received frames come from one of
 * four sources: an async UDP receive, the polling udpThread on a proxy stream, the HQLClient
 * listener callback, or the first message of an accepted TCP connection. All four feed
 * HandleIncomingMessage, which turns discovery (M_INFO) frames into IQNetNode entries in _nodeList
 * and then posts accepted frames inbound. OutboundPut serializes outgoing frames and either
 * broadcasts them or hands them to the IQNetNode registered for the destination. Start must run
 * before any traffic, because the running flag gates every loop and handler; the keep-alive thread
 * it starts retires nodes that stay silent longer than 25 seconds, and Stop joins it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using static TELTANEX.VALRIBEX.Networking.HiQnetAppProtocol;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// Start adds each instance to the static ExtentSet and Stop removes it. Sibling lookups,
	/// self-echo filtering and foreign-source filtering all scan that list under its own lock, so
	/// they see every other instance running in the process.
	/// </summary>
	public class IQTCP : Protocol
	{
		/// <summary>
		/// Status codes compared against HQLClient results. ListenerSendUDP returns S_FAIL when
		/// anything throws before the frame is handed to the client.
		/// </summary>
		private static readonly int S_OK = 0;
		private static readonly int S_FAIL = 1;

		/// <summary>
		/// Passed as the timeout to udpStream Send calls and to the two-byte header Receive in
		/// udpThread.
		/// </summary>
		public const int TIMEOUT = 20000;
		public const ushort defaultPort = PhyAddress.IQNET_TCP_PORT;

		public delegate void ConnectionInactiveHandler(Protocol proto, ushort NodeId);
		public event ConnectionInactiveHandler ConnectionInactive;

		/// <summary>
		/// A handler that returns false makes HandleIncomingMessage call RemoveNode for the node it
		/// has just added.
		/// </summary>
		public delegate bool ConnectionActiveHandler(Protocol proto, ushort NodeId, ushort Cost, byte[] guid);
		public event ConnectionActiveHandler ConnectionActive;

		public delegate void ProxyConnectionFailedHandler(IPEndPoint ep, Exception ex);
		public event ProxyConnectionFailedHandler ProxyConnectionFailed;

		/// <summary>
		/// Raised when NodeIdIpAddresses reports a node address that is already recorded with a
		/// different GUID.
		/// </summary>
		public override event Protocol.DuplicateConnectionDetectedHandler DuplicateConnectionDetected;
		/// <summary>
		/// Raised by the keep-alive thread with the node address after each keep-alive disco it
		/// sends.
		/// </summary>
		public event Protocol.DuplicateConnectionDetectedHandler KeepAliveSent;

		/// <summary>
		/// When true, CheckNodeAlive no longer retires nodes for silence. SetDeviceNoOffline sets
		/// it.
		/// </summary>
		private bool DeviceNoOffline = false;

		/// <summary>
		/// These local NIC values stay at IPAddress.Any and zeroed bytes until InitNetVars finds a
		/// matching interface. AppendNetworkInfo advertises them, and GetNetworkInfo returns them
		/// for address 0.
		/// </summary>
		IPAddress LocalIPAddr = IPAddress.Any;
		IPAddress LocalSubnetMask = IPAddress.Any;
		IPAddress LocalGateway = IPAddress.Any;
		byte[] LocalMacAddr = new byte[6];
		byte[] _appGuid = new byte[16];
		ushort myNodeAddress = (ushort)64000;

		/// <summary>
		/// The constructors overwrite these defaults. Only the proxy constructor sets proxyHost and
		/// proxyPort.
		/// </summary>
		string proxyHost = "";
		ushort proxyPort = 3804;
		ushort serverPort = 3804;

		/// <summary>
		/// _nodeList holds live nodes. _removeList holds nodes queued through
		/// FireConnectionInactive. _deadList holds nodes queued through RemoveNode(IQNetNode). The
		/// keep-alive thread empties both queues on each tick.
		/// </summary>
		private IQNetNodeCollection _nodeList;
		private IQNetNodeCollection _removeList;
		private IQNetNodeCollection _deadList;

		bool LocalDHCP = false;
		/// <summary>
		/// Set when Start fails, or when the proxy udpThread fails; RaiseProxyConnectionFailed
		/// passes it to subscribers.
		/// </summary>
		private Exception _startException = null;

		/// <summary>
		/// Every thread loop and every receive handler checks this flag, so Stop only has to clear
		/// it before joining the threads.
		/// </summary>
		private bool running;
		private Thread keepAliveT;
		private Thread udpT;
		private Thread tcpServerT;
		private bool proxyConnection;
		private bool proxyConnectionUDPConnect;
		private Socket proxySocket;

		public Exception StartException
		{
			get { return _startException; }
		}

		private HQLClient _hiQnetListener = null;
		private bool _useHiQnetListener = false;
		public bool UseHiQnetListener
		{
			// Always false for a proxy instance, whatever the constructor was given. Start uses
			// the private setter to fall back to a UDP stream when attaching the listener fails.
			get { return (!proxyConnection && _useHiQnetListener); }
			private set
			{
				_useHiQnetListener = value;
			}
		}

		/// <summary>
		/// Used for duplicate-address detection. Stop replaces it with an empty collection and
		/// RemoveNode drops single entries.
		/// </summary>
		private NodeIdIpAddressCollection NodeIdIpAddresses = new NodeIdIpAddressCollection();
		/// <summary>
		/// Holds the UDP broadcast stream, or the TCPStream to the proxy. Reconnects replace it,
		/// and udpThread and OutboundPut also use it as a lock object.
		/// </summary>
		private IPhyStream udpStream;

		private int dumping = 0;

		public byte[] AppGuid
		{
			get
			{
				return _appGuid;
			}
		}

		public bool Dumping
		{
			get
			{
				return false;
			}
			set
			{
				System.Threading.Interlocked.Exchange(ref dumping, value ? 1 : 0);
			}
		}

		/// <summary>
		/// Written into every disco this process sends. On the receiving side,
		/// HandleIncomingMessage raises any announced period below 250 up to 250.
		/// </summary>
		public static ushort REQUESTED_KEEP_ALIVE_RATE = 10000;

		/// <summary>
		/// When true, the keep-alive thread sends no keep-alive discos and skips the lost-route
		/// check, but CheckNodeAlive still retires silent nodes.
		/// </summary>
		public static bool SEND_KEEP_ALIVE_DISABLED = false;

		public static byte IQNET_CURRENT_VERSION = IQNetHeader.HEADER_VERSION;

		public bool IsNetworkActive { get { return running; } }
		public ushort MyNodeAddress { get { return myNodeAddress; } }
		public string ProxyHost { get { return proxyHost; } }
		public ushort ProxyPort { get { return proxyPort; } }

		public string adapterIPAddress
		{
			get
			{
				return LocalIPAddr.ToString();
			}
		}

		public bool isProxyConnection
		{
			get { return proxyConnection; }
		}

		/// <summary>
		/// Zero until a disco arrives whose advertised IP equals proxyHost; that disco's node
		/// address then becomes the proxy node.
		/// </summary>
		public ushort ProxyNodeAddr
		{
			get
			{
				return proxyNodeAddr;
			}
		}

		// changing from 1522, since this process will have to handle AVB too.
		private const int ETHERNET_MTU_SIZE = 1526;
		// largest message this node announces in its disco
		internal const uint MAX_MESSAGE_SIZE = 1048576u;
		/// <summary>
		/// One shared buffer for the async UDP receive. ReceiveCallback issues the next
		/// BeginReceiveFrom only after it has handled the current datagram, so only one receive is
		/// ever outstanding on it.
		/// </summary>
		private byte[] _receiveBuffer = new byte[ETHERNET_MTU_SIZE];
		/// <summary>
		/// Other threads fill this queue through RoutedNodeHandleIncomingMessage. The keep-alive
		/// thread drains it at the start of each tick.
		/// </summary>
		private Queue<RoutedNodeQItem> _routedNodeQ = new Queue<RoutedNodeQItem>();

		/// <summary>
		/// Pairs a frame with the sender IP string it was received from, so the frame can be
		/// handled later on the keep-alive thread.
		/// </summary>
		public class RoutedNodeQItem
		{
			private string _senderIPAddress;
			private IQFRAME _frame;

			public string SenderIPAddress
			{
				get { return _senderIPAddress; }
			}
			public IQFRAME Frame
			{
				get { return _frame; }
			}

			public RoutedNodeQItem(string senderIPAddress, IQFRAME frame)
			{
				_senderIPAddress = senderIPAddress;
				_frame = frame;
			}
		}

		// a route exists to our child via proxy.. establish our child's network paramters
		// using the proxy host/port specified in our constructor
		public IQTCP(IPAddress LocalIP, ushort localPort, ushort nodeAddress, string proxyHost, ushort proxyPort, bool updConnect, Socket s, bool useHiQnetListener, int connectionTimeout, byte[] appGuid)
		{
			// The proxy host is also registered in the static proxyHostList. While it is there,
			// every instance treats discos that advertise this IP as coming from a proxy route,
			// and IsInProxySubnet counts its subnet as reachable.
			InitConstrVars(localPort, nodeAddress, useHiQnetListener, connectionTimeout);

			this.proxyHost = proxyHost;
			this.proxyPort = proxyPort;
			lock (proxyHostList)
			{
				proxyHostList.Add(this.proxyHost);
			}
			proxyConnection = true;
			proxyConnectionUDPConnect = updConnect;

			// Start passes this socket to connectProxy(true), so the first proxy stream is built
			// on it rather than on a new connection.
			proxySocket = s;

			// Takes the first interface whose IP equals LocalIP. If none matches, the network
			// fields keep their defaults and appGuid is not stored either.
			foreach (NetworkInfoInterfaceData nii in Router.GetNetworkInterfaceData())
			{
				TCPIPNetworkInfo netInfo = nii.NetInfo as TCPIPNetworkInfo;
				if (netInfo != null)
				{
					if (LocalIP.Equals(netInfo.IPAddr))
					{
						InitNetVars(appGuid, netInfo);
						break;
					}
				}
			}
		}

		// a route exists to our child (via the given NIC) so manually establish 
		// our child's netowrk parameters from the given netInfo
		public IQTCP(TCPIPNetworkInfo netinfo, ushort localPort, ushort nodeAddress, bool useHiQnetListener, int connectionTimeout, byte[] appGuid)
		{
			// The network details are taken straight from the given TCPIPNetworkInfo, without
			// scanning the interfaces.
			InitConstrVars(localPort, nodeAddress, useHiQnetListener, connectionTimeout);
			InitNetVars(appGuid, netinfo);
		}

		// no route known, set up defaults e.g. specified in NetInfo.ini
		public IQTCP(IPAddress LocalIP, ushort localPort, ushort nodeAddress, bool useHiQnetListener, int connectionTimeout, byte[] appGuid)
		{
			// Same interface scan as the proxy constructor, without the proxy fields: when no
			// interface matches, the defaults stay and appGuid is not stored.
			InitConstrVars(localPort, nodeAddress, useHiQnetListener, connectionTimeout);
			foreach (NetworkInfoInterfaceData nii in Router.GetNetworkInterfaceData())
			{
				TCPIPNetworkInfo netInfo = nii.NetInfo as TCPIPNetworkInfo;
				if (netInfo != null)
				{
					if (LocalIP.Equals(netInfo.IPAddr))
					{
						InitNetVars(appGuid, netInfo);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Shared by all constructors. It creates fresh, empty node collections, so each instance
		/// tracks its own nodes.
		/// </summary>
		private void InitConstrVars(ushort localPort, ushort nodeAddress, bool useHiQnetListener, int connectionTimeout)
		{
			serverPort = localPort;
			_useHiQnetListener = useHiQnetListener;
			myNodeAddress = nodeAddress;
			_nodeList = new IQNetNodeCollection();
			_removeList = new IQNetNodeCollection();
			_deadList = new IQNetNodeCollection();
			this.connectionTimeout = connectionTimeout;
		}

		private void InitNetVars(byte[] appGuid, TCPIPNetworkInfo netinfo)
		{
			LocalIPAddr = netinfo.IPAddr;
			LocalSubnetMask = netinfo.SubnetMask;
			LocalGateway = netinfo.Gateway;
			// The MAC is copied only when the source holds at least 6 bytes; a shorter array
			// leaves LocalMacAddr as it was.
			if (netinfo.MacAddr.Length >= LocalMacAddr.Length)
			{
				Buffer.BlockCopy(netinfo.MacAddr, 0, LocalMacAddr, 0, LocalMacAddr.Length);
			}
			_appGuid = appGuid;
			LocalDHCP = netinfo.UseDHCP;
		}

		//Returns the first IP address of the first IP enabled adapter
		private string GetCurrentIPAddress()
		{
			string IP = "";
			System.Management.ManagementObjectSearcher Query
				= new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");

			System.Management.ManagementObjectCollection QueryCollection = Query.Get();

			foreach (System.Management.ManagementObject mo in QueryCollection)
			{
				string[] addresses = (string[])mo["IPAddress"];
				string[] subnets = (string[])mo["IPSubnet"];
				string[] defgateways = (string[])mo["DefaultIPGateway"];
				IP = addresses[0];
				break;
			}
			return IP;
		}

		/// <summary>
		/// Opens the link to the proxy and announces this node on it, creating a new TCPPhy on
		/// every call. In UDP-connect mode it opens a datagram stream and broadcasts a disco first.
		/// Otherwise it opens a TCP stream, either over the constructor's socket (useProxySocket,
		/// as Start calls it) or over a new connection whose socket replaces proxySocket (as
		/// udpThread calls it on reconnect). Exceptions propagate to the caller.
		/// </summary>
		private void connectProxy(bool useProxySocket)
		{
			UseHiQnetListener = false;
			Phy = new TCPPhy();
			PhyAddress proxyAddr = new PhyAddress(proxyHost, proxyPort);
			PhyAddress localIP = new PhyAddress(LocalIPAddr, serverPort);

			Phy.Start(null);
			if (proxyConnectionUDPConnect)
			{
				udpStream = Phy.getStream(localIP, proxyAddr, 1, connectionTimeout);

				// send disco twice to proxy (should respond twice with disco)
				SendDisco((ushort)IQConstants.ADDR_BROADCAST, FLAGS.IQMSGFLAG_INFORMATION);
				// Gives the proxy half a second to answer before the explicit discos below are
				// sent.
				Thread.Sleep(500);
			}
			else
			{
				if (useProxySocket)
				{
					udpStream = Phy.getStream(localIP, proxyAddr, 0, proxySocket);
				}
				else
				{
					udpStream = Phy.getStream(localIP, proxyAddr, 0, connectionTimeout);
					// The new socket is kept, so a later disco advertising the proxy host's IP
					// builds its IQNetNode on this connection.
					proxySocket = ((TCPStream)udpStream).GetSocket();
				}
			}
			// The disco is built by hand and sent straight on udpStream rather than through
			// OutboundPut, with HopCount 2.
			IQFRAME Frame = new IQFRAME();

			Frame.Header.Version = IQNET_CURRENT_VERSION;
			Frame.Header.Src = new IQNetAddress(myNodeAddress, 0);
			Frame.Header.Dest = new IQNetAddress((ushort)IQConstants.ADDR_BROADCAST, 0);
			Frame.Header.Method = (byte)METHOD.M_INFO;
			Frame.Header.HopCount = 2;
			IQMessaging.ApplySessionNoToFrameHeader(Frame.Header);

			// Build a discovery packet, paraphrase codes from IQNet.cpp
			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = myNodeAddress;

			// 2009-07-16
			// CB-7200 - Random MAC address need to be regenerated each time the
			// PC client initiates a discover sequence.
			disco.Twiddle();
			// AppendNetworkInfo then fills in cost (2, because this is a proxy and the destination
			// is broadcast), keep-alive period, GUID and maximum message size, and appends this
			// NIC's info.
			Frame.Payload = disco.ToByteArray();
			AppendNetworkInfo(Frame);

			// Local variables
			int size = (int)(Frame.Header.TotalPacketLength);
			ushort node = (ushort)Frame.Header.Dest.node;
			byte[] newBuf = new byte[size];

			// Reconstruct the packet
			Frame.Header.Method = (byte)METHOD.M_SENDDATA;
			Buffer.BlockCopy(Frame.Header.ToByteArray(), 0, newBuf, 0,
				(int)Frame.Header.HeaderLen);
			if (Frame.Payload != null)
			{
				// Only commit the payload if we have one
				Buffer.BlockCopy(Frame.Payload, 0, newBuf, (int)Frame.Header.HeaderLen,
					(size) - Frame.Header.HeaderLen);
			}
			// Send the Frame
			udpStream.Send(newBuf, size, TIMEOUT);

			Frame.Header.Method = (byte)METHOD.M_INFO;
			Buffer.BlockCopy(Frame.Header.ToByteArray(), 0, newBuf, 0,
				(int)Frame.Header.HeaderLen);
			if (Frame.Payload != null)
			{
				// Only commit the payload if we have one
				Buffer.BlockCopy(Frame.Payload, 0, newBuf, (int)Frame.Header.HeaderLen,
					(size) - Frame.Header.HeaderLen);
			}

			udpStream.Send(newBuf, size, TIMEOUT);
 
			RenriRa.Log((ushort)0, logType.INFORMATION, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "Connected to Proxy", "Established connection to proxy at " + ProxyHost + ":" + proxyPort);

		}

		/// <summary>
		/// Returns false if the instance is already running, or if the proxy connection or the UDP
		/// bind fails; the cause is then left in StartException. It chooses one receive path (proxy
		/// stream, HQLClient listener, or bound broadcast stream) and then starts only the threads
		/// that path needs.
		/// </summary>
		public override bool Start(Hashtable startupParams)
		{
			if (running == true)
			{
				return false;
			}

			// The instance joins ExtentSet before connecting, so sibling lookups and echo filters
			// in other instances can already see it.
			lock (ExtentSet)
			{
				ExtentSet.Add(this);
			}

			// Bind our switchboards

			if (proxyConnection)
			{
				try
				{
					// Uses the socket that was passed to the constructor. Any failure is stored
					// and Start returns false without starting threads.
					connectProxy(true);
				}
				catch (Exception ex)
				{
					_startException = ex;
					return false;
				}
			}
			else
			{
				Phy = new TCPPhy();
				// A plain NIC instance broadcasts to the router's preferred broadcast address on
				// port 3804 and binds to LocalIPAddr:serverPort.
				PhyAddress broadcastaddr = new PhyAddress(Router.NetworkPrefs.BroadcastAddress, (ushort)3804);
				PhyAddress localAddr = new PhyAddress(LocalIPAddr, serverPort);

				Phy.Start(null);

				if (UseHiQnetListener == true)
				{
					// There is one HQLClient per node address, shared through the static
					// _hqlClientByNode. This instance subscribes its frame and error handlers only
					// when it does not hold a client yet.
					lock (_hqlClientByNode)
					{
						if (_hiQnetListener == null)
						{
							if (!_hqlClientByNode.TryGetValue(myNodeAddress, out _hiQnetListener))
							{
								_hiQnetListener = new HQLClient();
								_hqlClientByNode.Add(myNodeAddress, _hiQnetListener);
							}
							_hiQnetListener.ReceiveHiQnetFrame += new ReceiveHiQnetFrameHandler(_hiQnetListener_ReceiveHiQnetFrame);
							_hiQnetListener.HQLSocketError += new HQLSocketErrorHandler(_hiQnetListener_HQLSocketError);
						}
					}
					// A nonzero status is logged and the instance falls back to the bound UDP
					// stream below.
					int iHQLStatus = _hiQnetListener.AttachHiQnetListener(myNodeAddress, (uint)LocalIPAddr.Address);
					if (iHQLStatus != S_OK)
					{
						RenriRa.Log(myNodeAddress, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "IQTCP.Start()", "AttachHiQnetListener()=" + iHQLStatus);
						UseHiQnetListener = false;
					}
				}
				if (UseHiQnetListener == false)
				{
					udpStream = Phy.getStream(localAddr, broadcastaddr, 1, connectionTimeout);
					// The UDP stream reports a failed bind through BindException rather than by
					// throwing; Start surfaces it as the start failure.
					if (udpStream is UDPStream && ((udpStream as UDPStream).BindException != null))
					{
						_startException = (udpStream as UDPStream).BindException;
						return false;
					}
				}
			}

			if (UseHiQnetListener == false)
			{
				// A UDPStream is read through the async callback chain. Any other stream type gets
				// the polling udpThread instead.
				if (udpStream is UDPStream)
				{
					try
					{
						System.Net.EndPoint receiveFrom = new IPEndPoint(IPAddress.Any, 0);
						(udpStream as UDPStream).AsyncReceiver.BeginReceiveFrom(_receiveBuffer, 0, (int)ETHERNET_MTU_SIZE, SocketFlags.None, ref receiveFrom, new AsyncCallback(ReceiveCallback), this);
					}
					catch (Exception err)
					{
						RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "Start(udp socket)", err.ToString());
					}
				}
				else
				{
					ThreadStart udpStarter = new ThreadStart(udpThread);
					udpT = new Thread(udpStarter);
					udpT.Name = "IQTCPUDPHandlerThread";
				}
			}

			ThreadStart keepAliveStarter = new ThreadStart(keepAliveThread);
			keepAliveT = new Thread(keepAliveStarter);
			keepAliveT.Name = "IQTCPKeepAlive";
			// The TCP accept loop runs only on a plain NIC instance without the listener; in
			// listener mode, accepted sockets arrive as protocol info with the listener's frames.
			if (proxyConnection == false && UseHiQnetListener == false)
			{
				ThreadStart tcpServerStarter = new ThreadStart(tcpServerThread);
				tcpServerT = new Thread(tcpServerStarter);
				tcpServerT.Name = "IQTCPServerThread";
			}

			// running is set before the threads start, because each thread loop exits as soon as
			// it reads false.
			running = true;
			if (udpT != null)
				udpT.Start();
			keepAliveT.Start();
			if (tcpServerT != null)
				tcpServerT.Start();

			return true;
		}

		/// <summary>
		/// Completion handler for the async UDP receive. It parses the datagram from the start of
		/// _receiveBuffer, handles it on this I/O thread, then re-arms the receive.
		/// </summary>
		private void ReceiveCallback(IAsyncResult iar)
		{
			if (!running)
				return;

			System.Net.EndPoint receiveFrom = new IPEndPoint(IPAddress.Any, 0);
			try
			{
				(udpStream as UDPStream).AsyncReceiver.EndReceiveFrom(iar, ref receiveFrom);
			}
			catch (SocketException se)
			{
				// Native code 995 and OperationAborted are treated the same: returning without a
				// log entry ends the receive chain.
				if (!running || se.NativeErrorCode == 995 || se.SocketErrorCode == SocketError.OperationAborted)
					return;
				else
					RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "ReceiveCallback", se.ToString());
				return;
			}
			catch (ObjectDisposedException)
			{
				return;
			}
			catch (Exception ex)
			{
				RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "ReceiveCallback", ex.ToString());
				return;
			}
			// Parses from the start of _receiveBuffer; the byte count from EndReceiveFrom is not
			// passed on.
			IQFRAME frame = IQNetNode.MakeFrameFromBytes(_receiveBuffer);
			if (frame == null)
			{
				RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "ReceiveCallback", "Invalid Frame from " + receiveFrom.ToString());
				return;
			}
			// Only the sender's IP string is passed on. No stream is given, so a disco handled
			// here never adopts a socket.
			HandleIncomingMessage((receiveFrom as System.Net.IPEndPoint).Address.ToString(), frame, null);

			// Re-arms only while running, so once Stop clears the flag the callback chain ends.
			if (running)
			{
				try
				{
					receiveFrom = new IPEndPoint(IPAddress.Any, 0);
					(udpStream as UDPStream).AsyncReceiver.BeginReceiveFrom(_receiveBuffer, 0, (int)ETHERNET_MTU_SIZE, SocketFlags.None, ref receiveFrom, new AsyncCallback(ReceiveCallback), this);
				}
				catch (Exception err)
				{
					RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "Continue(udp socket)", err.ToString());
				}
			}
		}

		/// <summary>
		/// Reports listener errors with this instance's node address as the default source.
		/// </summary>
		private void _hiQnetListener_HQLSocketError(ref ErrorInfo errorInfo, ref FrameInfo frameInfo)
		{
			ushort connectedNodeAddress = myNodeAddress;
			ReportHQLSocketError(ref errorInfo, ref frameInfo, ref connectedNodeAddress);
		}

		/// <summary>
		/// Formats the listener's two unmanaged UTF-16 messages and logs them. When the frame info
		/// names a real source node (not 0 and not 0xffff), that node and its source IP are logged,
		/// and the node is also written back through nodeAddress. Every exception is swallowed.
		/// </summary>
		public static void ReportHQLSocketError(ref ErrorInfo errorInfo, ref FrameInfo frameInfo, ref ushort nodeAddress)
		{
			try
			{
				string errorMessage = Marshal.PtrToStringUni(errorInfo.errorMessage);
				string socketErrorMessage = Marshal.PtrToStringUni(errorInfo.socketErrorMessage);
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append("Received Error Message From HiQnetListener.\r\n");
				sb.AppendFormat("({0}) {1}\r\n", errorInfo.status.ToString(), errorMessage);
				if (socketErrorMessage.Length > 0)
				{
					sb.AppendFormat("({0}) {1}\r\n", errorInfo.socketErrorCode.ToString(), socketErrorMessage);
				}

				if ((frameInfo.nodeAddressSource != 0) && (frameInfo.nodeAddressSource != 0xffff))
				{
					nodeAddress = frameInfo.nodeAddressSource;
					IPAddress ipAddress = new IPAddress((long)frameInfo.ipAddressSource);
					sb.AppendFormat("Source IP Address: {0}", ipAddress.ToString());
				}
				RenriRa.Log(nodeAddress, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "Networking - HiQnetListener", sb.ToString());
			}
			catch
			{
			}
		}

		/// <summary>
		/// Listener callback. Frames not addressed to this node and IP, or sent from a sibling
		/// instance's local IP, are ignored. The rest are rebuilt as an IQFRAME; when the listener
		/// hands over a connected socket, it is wrapped as a TCPStream so a newly discovered node
		/// can adopt it.
		/// </summary>
		private void _hiQnetListener_ReceiveHiQnetFrame(ref FrameInfo frameInfo, ushort protocolInfoLength, IntPtr protocolInfo)
		{
			if (!IsFrameThisSAThisEndpoint(ref frameInfo, (uint)LocalIPAddr.Address, myNodeAddress))
				return;

			if (IsFrameForDifferentIQTCP(ref frameInfo))
				return;

			try
			{
				IQFRAME frame = MakeFrameFromFrameInfo(ref frameInfo);
				if (frame == null)
					return;
				TCPStream stream = null;
				// Protocol info is present only when the listener passes a connected TCP socket
				// along with the frame.
				if ((protocolInfoLength > 0) && (protocolInfo != IntPtr.Zero))
				{
					Socket s = MakeSocketFromProtoInfo(protocolInfoLength, protocolInfo);
					if (s != null)
					{
						PhyAddress clientAddr = null;
						try
						{
							if (s.RemoteEndPoint != null)
								clientAddr = new PhyAddress(s.RemoteEndPoint as IPEndPoint);
						}
						catch (Exception exc)
						{
							RenriRa.Log(myNodeAddress, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "ReceiveHiQnetFrame", exc.ToString());
						}
						if (clientAddr != null)
						{
							try
							{
								stream = new TCPStream(clientAddr, s);
							}
							catch (Exception exc)
							{
								RenriRa.Log(myNodeAddress, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "ReceiveHiQnetFrame", exc.ToString());
							}
						}
						// If no TCPStream could be built, the recreated socket is closed here, and
						// the frame is still handled without a stream.
						if (stream == null)
						{
							try
							{
								s.Close();
							}
							catch (Exception exc)
							{
								RenriRa.Log(myNodeAddress, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "ReceiveHiQnetFrame", exc.ToString());
							}
						}
					}
				}
				IPAddress sourceIPAddress = new IPAddress((long)frameInfo.ipAddressSource);
				HandleIncomingMessage(sourceIPAddress.ToString(), frame, stream);
			}
			catch (Exception exc)
			{
				RenriRa.Log(myNodeAddress, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "ReceiveHiQnetFrame", exc.ToString());
			}
		}

		private bool IsFrameForDifferentIQTCP(ref FrameInfo frameInfo)
		{
			try
			{
				// Make sure the IPAddressSource isn't us (we sent it to a directed broadcast)
				if ((frameInfo.ipAddressSource != 0) && (frameInfo.ipAddressSource != 0xffffffff) && (frameInfo.ipAddressSource != (uint)LocalIPAddr.Address))
				{
					lock (ExtentSet)
					{
						foreach (IQTCP liqTcp in ExtentSet)
						{
							if (frameInfo.ipAddressSource == (uint)liqTcp.LocalIPAddr.Address)
								return true;
						}
					}
				}
			}
			catch (Exception err)
			{
				RenriRa.Log(myNodeAddress, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "IsFrameForDifferentIQTCP", err.ToString());
			}
			return false;
		}

		/// <summary>
		/// Recreates a managed Socket from the raw WSAPROTOCOL_INFO bytes the listener provides,
		/// marked as connected and overlapped-only. Returns null and logs on failure.
		/// </summary>
		public static Socket MakeSocketFromProtoInfo(ushort protocolInfoLength, IntPtr protocolInfo)
		{
			// Convert the LPWSAPROTOCOL_INFO pointer to a C# Socket object
			try
			{
				byte[] PPIBytes = new byte[protocolInfoLength];
				Marshal.Copy(protocolInfo, PPIBytes, 0, protocolInfoLength);
				SocketInformation sockInfo = new SocketInformation();
				sockInfo.ProtocolInformation = PPIBytes;
				sockInfo.Options = SocketInformationOptions.Connected | SocketInformationOptions.UseOnlyOverlappedIO;
				Socket s = new Socket(sockInfo);
				return s;
			}
			catch (Exception err)
			{
				RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT,
					logPriority.IMMEDIATE, DateTime.Now, "MakeSocketFromProtoInfo", err.ToString());
				return null;
			}
		}

		/// <summary>
		/// Splits the unmanaged frame into header and payload. For example, frameLength 30 with
		/// HeaderLen 25 gives a 5-byte payload; a frame no longer than its header gets a null
		/// payload. Returns null on any parse error.
		/// </summary>
		public static IQFRAME MakeFrameFromFrameInfo(ref FrameInfo frameInfo)
		{
			try
			{
				byte[] frame = new byte[frameInfo.frameLength];
				Marshal.Copy(frameInfo.frame, frame, 0, frameInfo.frameLength);
				IQFRAME iqFrame = new IQFRAME();
				iqFrame.Header.FromByteArray(frame);
				if (iqFrame.Header.HeaderLen < frameInfo.frameLength)
				{
					iqFrame.Payload = new byte[frameInfo.frameLength - iqFrame.Header.HeaderLen];
					Buffer.BlockCopy(frame, (int)iqFrame.Header.HeaderLen, iqFrame.Payload, 0, frameInfo.frameLength - iqFrame.Header.HeaderLen);
				}
				else
				{
					iqFrame.Payload = null;
				}
				return iqFrame;
			}
			catch (Exception err)
			{
				RenriRa.Log(frameInfo.nodeAddressSource, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "MakeFrameFromFrameInfo", err.ToString());
				return null;
			}
		}

		public static bool IsFrameThisSAThisEndpoint(ref FrameInfo frameInfo, uint localIPAddr, ushort nodeAddr)
		{
			try
			{
				// Verify the frame is for us (NodeAdderss, IPAddress)
				if ((frameInfo.nodeAddressTarget != 0) && (frameInfo.nodeAddressTarget != 0xffff) && (frameInfo.nodeAddressTarget != nodeAddr))
					return false;
				if ((frameInfo.ipAddressTarget != 0) && (frameInfo.ipAddressTarget != 0xffffffff) && (frameInfo.ipAddressTarget != localIPAddr))
					return false;
			}
			catch (Exception err)
			{
				RenriRa.Log(nodeAddr, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "IsFrameThisSAThisIQTCP", err.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds a standalone disco frame with cost 1, NetworkID 1, the requested keep-alive rate,
		/// the maximum message size and the given GUID. No NIC info is appended here.
		/// </summary>
		public static IQFRAME MakeDisco(ushort myNode, Guid myGuid, ushort targetNode, ushort flags)
		{
			IQFRAME frame = new IQFRAME();
			frame.Header.Version = IQNET_CURRENT_VERSION;
			frame.Header.Src = new IQNetAddress(myNode);
			frame.Header.Dest = new IQNetAddress(targetNode);
			frame.Header.Method = (byte)METHOD.M_INFO;
			frame.Header.Flags = flags;
			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = myNode;
			disco.KeepAlivePeriod = REQUESTED_KEEP_ALIVE_RATE;
			disco.Cost = 1;
			disco.MaxMessageSize = MAX_MESSAGE_SIZE;
			Buffer.BlockCopy(myGuid.ToByteArray(), 0, disco.Guid.Guid, 0, 16);
			disco.NetworkID = 1;
			disco.Twiddle();
			frame.Payload = disco.ToByteArray();
			return frame;
		}


		/// <summary>
		/// Returns false if the instance is not running, although it is removed from ExtentSet
		/// either way. The flag is cleared first, and every node is closed and reported as
		/// inactive. The threads are joined before udpStream, pending TCP connections and the Phy
		/// are closed.
		/// </summary>
		public override bool Stop()
		{
			lock (ExtentSet)
			{
				ExtentSet.Remove(this);
			}

			if (running == false)
			{
				return false;
			}
			running = false;

			// Delegates built from the same method and target compare equal, so these lines remove
			// the handlers Start added. The shared client stays in _hqlClientByNode until
			// StopHiQnetListener.
			if (_hiQnetListener != null)
			{
				_hiQnetListener.ReceiveHiQnetFrame -= new ReceiveHiQnetFrameHandler(_hiQnetListener_ReceiveHiQnetFrame);
				_hiQnetListener.HQLSocketError -= new HQLSocketErrorHandler(_hiQnetListener_HQLSocketError);
			}

			//close all sockets since our keepalive thread is closing
			Router RoutingNetwork = Router.GlobalNetwork;
			// Each node's socket is closed synchronously and its router session removed.
			// ConnectionInactive is raised per node, and a throwing subscriber is logged without
			// stopping the loop.
			IQNetNode[] nodes = _nodeList.NodesByID((ushort)0);
			foreach (IQNetNode node in nodes)
			{
				node.SyncCloseSocket();
				if (RoutingNetwork != null)
				{
					RoutingNetwork.Sessions.RemoveSession(node.NodeAddr);
				}
				if (ConnectionInactive != null)
				{
					try
					{
						ConnectionInactive(this, node.NodeAddr);
					}
					catch (Exception ex)
					{
						RenriRa.Log(node.NodeAddr, logType.WARNING, logCategory.NETWORK_EVENT, logPriority.WARNING, DateTime.Now, "Stop", "ConnectionInactive() threw: " + ex.Message);
					}
				}
			}

			_nodeList.Clear();

			NodeIdIpAddresses = new NodeIdIpAddressCollection();

			// Stop tcp server thread
			if (tcpServerT != null)
				tcpServerT.Join();

			if (udpT != null)
				udpT.Join();
			keepAliveT.Join();

			if (udpStream != null)
				udpStream.Close();

			TcpClientOpened.CloseAllPendingConnections();
			if (udpStream is UDPStream)
			{
				(udpStream as UDPStream).Dispose();
			}
			Phy.Stop();

			FreeAllQueues();

			return true;
		}

		/// <summary>
		/// Static: disposes every shared client, which affects all instances that use the listener.
		/// </summary>
		public static void StopHiQnetListener()
		{
			lock (_hqlClientByNode)
			{
				foreach (HQLClient hql in _hqlClientByNode.Values)
				{
					hql.Dispose();
				}
				_hqlClientByNode.Clear();
			}
		}

		public void PostIncomingMessage(IQFRAME Frame)
		{
			InboundPut(Frame);
		}

		/// <summary>
		/// Central entry point for received frames, from the UDP callback, udpThread, the listener,
		/// accepted TCP connections, the routed-node queue and keep-alive replays. It filters by
		/// version and destination, refreshes LastReceived, and for discovery frames creates or
		/// updates the matching IQNetNode and answers a new node with a disco and a keep-alive
		/// start. Self-echoes, discos carrying our own GUID, and discos that bring a stream for an
		/// already known node are dropped. Discos that belong to a sibling instance are handed to
		/// it instead. Everything else is posted inbound.
		/// </summary>
		internal void HandleIncomingMessage(string sender, IQFRAME Frame, TCPStream stream)
		{
			try
			{
				// Stop clears running, so frames still arriving from callbacks or queues are
				// ignored afterwards.
				if (!running)
					return;

				if (Frame.Header.Version != IQNetHeader.HEADER_VERSION)
				{
					return;
				}

				// On NIC instances, broadcasts whose source is our address, 0 or broadcast are
				// dropped only when the sender IP is the local IP of some running instance; this
				// catches our own broadcasts echoed back on any local NIC.
				if (Frame.Header.Dest.node == IQConstants.ADDR_BROADCAST && !proxyConnection)
				{
					// ignoring broadcast messages with source of my node/blank/broadcast and from a local IP
					if (Frame.Header.Src.node == myNodeAddress || Frame.Header.Src.node == 0 || Frame.Header.Src.node == IQConstants.ADDR_BROADCAST)
					{
						lock (ExtentSet)
						{
							foreach (IQTCP liqTcp in ExtentSet)
							{
								if (sender.Equals(liqTcp.LocalIPAddr.ToString()))
								{
									return;
								}
							}
						}
					}
				}

				// Unicast frames for another node address stop here. Frames addressed to node 0 do
				// too, because 0 is neither broadcast nor myNodeAddress.
				if (Frame.Header.Dest.node != IQConstants.ADDR_BROADCAST && Frame.Header.Dest.node != myNodeAddress)
				{
					return;
				}

				//keep-alive calc
				lock (_nodeList)
				{
					// Any frame from a source address counts as a sign of life for every node
					// registered under that address, resetting the 25-second silence check in
					// CheckNodeAlive.
					IQNetNode[] srcNodeList = _nodeList.NodesByID(Frame.Header.Src.node);
					foreach (IQNetNode node in srcNodeList)
					{
						node.LastReceived = DateTime.Now;
					}
				}

				// try handling incoming disco
				if (Frame.Header.Method == (byte)METHOD.M_INFO && (Frame.Header.Flags & FLAGS.IQMSGFLAG_ERROR) == 0)
				{

					// check to see if we already are directly connected to the client
					// if not, we have to wait until the client issues a disco, we respond
					// with network parameters and then the client sets up socket and 
					// we lookup the newly created socket and move it to a top-level node
					// then forwarding pending messages to that node

					bool isCnode = false;
					// isCnode ends up true when the disco comes from a node this instance already
					// knows; rNode is the node that gets created or updated; connect asks for the
					// outgoing socket to be opened after the lock is released.
					M_IQINFO_DISCO IQDisco = new M_IQINFO_DISCO();
					IQNetNode rNode = null;
					bool connect = false;

					byte[] discoData = new byte[IQDisco.SizeOf()];

					if (Frame.Payload == null)
					{
						RenriRa.Log(Frame.Header.Src.node, logType.ERROR, logCategory.CAT_FAILED_FUNCTION_CALL, logPriority.IMMEDIATE, DateTime.Now, "HandleIncomingMessage", "Empty payload detected in Disco " +
							"message from Device. Reboot Device at address [" + Frame.Header.Src.node + "] if this error persists.");
						return;
					}

					if (Frame.Payload.Length < IQDisco.SizeOf())
					{
						RenriRa.Log(Frame.Header.Src.node, logType.ERROR, logCategory.CAT_FAILED_FUNCTION_CALL, logPriority.MEDIUM, DateTime.Now, "bad frame", "Received invalid sized disco message");
						return;
					}

					// The fixed-size disco part is copied out and Twiddled after FromByteArray.
					// The network info must follow it in the payload, so payloads shorter than the
					// disco size plus TCPIPNetworkInfo.Size are rejected below.
					Buffer.BlockCopy(Frame.Payload, 0, discoData, 0, IQDisco.SizeOf());
					IQDisco.FromByteArray(discoData);
					IQDisco.Twiddle();

					// Verify NIC info
					if (Frame.Payload.Length < IQDisco.SizeOf() + TCPIPNetworkInfo.Size)
					{
						RenriRa.Log(Frame.Header.Src.node, logType.ERROR, logCategory.CAT_FAILED_FUNCTION_CALL, logPriority.MEDIUM, DateTime.Now, "bad frame", "Received invalid sized disco message\r\n" + IQDisco.ToString());
						return;
					}

					// Let's copy out the network info for our new node and see what it has to say
					int niLength = Frame.Payload.Length - IQDisco.SizeOf();
					byte[] niBytes = new byte[niLength];
					// A disco that names node 0, in the header or in its body, is posted as it is
					// without creating a node.
					if (Frame.Header.Src.node == 0 || IQDisco.Node == 0)
					{
						PostIncomingMessage(Frame);
						return;
					}
					Buffer.BlockCopy(Frame.Payload, IQDisco.SizeOf(), niBytes, 0, niLength);
					// NetworkID 1 selects plain TCPIPNetworkInfo. Any other value parses the bytes
					// as AVBNetworkInfo and uses them through the TCPIPNetworkInfo type.
					TCPIPNetworkInfo NetInfo = (IQDisco.NetworkID == 1)
						? new TCPIPNetworkInfo(niBytes)
						: new AVBNetworkInfo(niBytes) as TCPIPNetworkInfo;

					// check to see if this is us
					if (IsSameGuid(IQDisco.Guid.Guid, _appGuid))
					{
						// Our own disco coming back (same application GUID) is dropped without
						// being posted.
						return;
					}

					//proxy stuff
					bool fromSameRoute = false;
					// fromSameRoute is true when the advertised IP matches any registered proxy
					// host string, from any instance.
					lock (proxyHostList)
					{
						foreach (string proxyAddr in proxyHostList)
						{
							if (NetInfo.IPAddr.ToString().Equals(proxyAddr))
							{
								fromSameRoute = true;
								break;
							}
						}
					}
					// A proxy instance that hears a disco from an unregistered address hands it to
					// the NIC instance on the same local IP; if there is none, it handles the
					// disco itself.
					if ((proxyConnection == true) && (fromSameRoute == false))
					{
						IQTCP current = FindSiblingIQTCP(proxyConnection, NetInfo);
						if (current != null)
						{
							// submit msg to the correct proxy
							current.HandleIncomingMessage(sender, Frame, stream);
							return;
						}
						if (!running)
							return;
					}
					else if (!proxyConnection)
					{
						// A NIC instance does not handle discos from a registered proxy host. It
						// passes them to the proxy instance on its local IP that leads to that
						// host, or drops them when no such proxy exists.
						if (fromSameRoute == true)
						{
							IQTCP current = FindSiblingIQTCP(proxyConnection, NetInfo);
							if (current != null)
							{
								// submit msg to the NIC
								current.HandleIncomingMessage(sender, Frame, stream);
							}
							return;
						}
					}

					//device detected with same device address but different GUID
					if (NodeIdIpAddresses.IsDuplicate(Frame.Header.Src.node, IQDisco.Guid))
					{
						// A node address already recorded with a different GUID is logged and
						// reported, and the frame is posted without creating a node.
						RenriRa.Log(Frame.Header.Src.node, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "DuplicateConnectionDetected",
							"Device detected with same device address but different GUID.\r\n" +
							"NodeIdIpAddress.IsDuplicate(" + Frame.Header.Src.node + ", " + sender + ")=true");
						if (DuplicateConnectionDetected != null)
						{
							DuplicateConnectionDetected(Frame.Header.Src.node);
						}
						PostIncomingMessage(Frame);
						return;
					}

					// Node lookup, creation and field updates all run under _nodeList, which
					// OutboundPut, GetNetworkInfo and the keep-alive purge also lock. Opening the
					// socket and sending the disco replies happen only after the lock is released.
					lock (_nodeList)
					{
						// already connected, isCnode check
						foreach (IQNetNode node in _nodeList.NodesByID((ushort)0))
						{
							// A GUID match under a different node address queues the old node as
							// inactive and ends the scan with rNode still null, so a fresh node is
							// built. A match under the same address marks the node as known. The
							// scan stops once the MAC also matches; otherwise a later GUID match
							// replaces rNode.
							if (IsSameGuid(IQDisco.Guid.Guid, node.SerialNr))
							{
								if (IQDisco.Node != node.NodeAddr)
								{
									// the client specified by IQDisco.Guid and node.SerialNr may have incorrectly
									// configured ip addresses - in this case the proxy requires that every
									// proxied child have a unique nodeAddr so we disconnect the node with the old
									// nodeAddr
									FireConnectionInactive(node);
									break;
								}

								rNode = node;
								isCnode = true;

								//if this macaddr is the same as the stored macaddr
								if (MacAddress.Equals(NetInfo.MacAddr, rNode.MacAddr))
								{
									break;
								}
							}
						}

						try
						{
							// A known node that now advertises a different IP is rebuilt as a new
							// node, unless it is a bridged child; bridged children keep their
							// parent's IP as DestIPAddr, so a mismatch is expected for them.
							if (isCnode && !rNode.DestIPAddr.Equals(NetInfo.IPAddr) && RoutedNode(rNode.NodeAddr) == null)
							{
								// the iqlib is sending back disco's to us, however it is a different
								// ip address
								// remove the "wrong" node and create a new node with the new IP addr
								isCnode = false;
							}
							if (!isCnode)
							{
								// node asks to be proxied back to itself
								if (proxyConnection && NetInfo.IPAddr.ToString() == proxyHost)
								{
									// A disco that advertises the proxy host's own IP comes from
									// the proxy device. Its address becomes ProxyNodeAddr, and its
									// node reuses proxySocket.
									proxyNodeAddr = IQDisco.Node;

									//pass the proxy client socket to IQTCP to process
									rNode = new IQNetNode(IQDisco.Node, LocalIPAddr, NetInfo.IPAddr, this, proxySocket, connectionTimeout, IQDisco.Cost);
								}
								else
								{
									if (stream != null)
									{
										// A stream handed over by the TCP accept path or by the
										// listener becomes the new node's connection, so no
										// outgoing socket is opened.
										rNode = new IQNetNode(IQDisco.Node, LocalIPAddr, NetInfo.IPAddr, this, stream.GetSocket(), connectionTimeout, IQDisco.Cost);
									}
									else
									{
										// Without a stream, a node that already exists as a
										// bridged child of some parent is reused.
										rNode = RoutedNode(IQDisco.Node);
										if (rNode == null)
										{
											// If we are in the subnet, then we are a child. Else we're a parent.
											bool needRouteButNotBridging = false;
											// An unreachable address is first tried as a bridged
											// child of the sender. If that yields a node, the
											// direct-connect branch is skipped.
											if (!CanTCPConnect(NetInfo.IPAddr.Address))
											{
												rNode = AttemptBridging(IQDisco, NetInfo, sender);
												needRouteButNotBridging = rNode != null;
											}
											if (!needRouteButNotBridging)
											{
												// The address is reachable through the local subnet,
												// a proxy subnet or a static route: a plain node is
												// built, and its socket is opened after the lock.
												if (CanTCPConnect(NetInfo.IPAddr.Address))
												{
													rNode = new IQNetNode(IQDisco.Node, LocalIPAddr, NetInfo.IPAddr, this, connectionTimeout, IQDisco.Cost);
													connect = true;
												}
												else
												{
													// When the address is neither reachable nor bridged,
													// no node is added. Loopback peers are only logged.
													// Other peers are posted and queued through
													// FireConnectionInactive, so subscribers get
													// ConnectionInactive on the next keep-alive tick.
													if (System.Net.IPAddress.IsLoopback(NetInfo.IPAddr))
													{
														RenriRa.Log(IQDisco.Node, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "Bridging/routing child detected", IQDisco.ToString() + NetInfo.ToString());
													}
													else
													{
														PostIncomingMessage(Frame);
														FireConnectionInactive(new IQNetNode(IQDisco.Node, LocalIPAddr, NetInfo.IPAddr, this, connectionTimeout, IQDisco.Cost));
													}
													return;
												}
											}
										}
									}
								}
								// Keep-alive periods are raised to at least 250 ms: a peer
								// announcing 100 gets 250, while one announcing 10000 keeps 10000.
								if (IQDisco.KeepAlivePeriod >= 250)
								{
									rNode.keepAliveRate = IQDisco.KeepAlivePeriod;
								}
								else
								{
									rNode.keepAliveRate = 250;
								}
								rNode.maxMessageSize = IQDisco.MaxMessageSize;
							}
							else
							{
								// A known node arriving with its own stream is a second
								// connection: the stream is closed and the frame is not posted.
								if (stream != null)
								{
									stream.Close();
									return;
								}
							}
							// New and known nodes alike take the latest node address, mask,
							// gateway, DHCP flag, MAC and GUID from the disco.
							if (rNode.NodeAddr != IQDisco.Node)
								rNode.NodeAddr = IQDisco.Node;
							if (!rNode.SubnetMask.Equals(NetInfo.SubnetMask))
								rNode.SubnetMask = NetInfo.SubnetMask;
							if (!rNode.Gateway.Equals(NetInfo.Gateway))
								rNode.Gateway = NetInfo.Gateway;
							rNode.UseDHCP = NetInfo.UseDHCP;
							Buffer.BlockCopy(NetInfo.MacAddr, 0, rNode.MacAddr, 0, 6);
							Buffer.BlockCopy(IQDisco.Guid.Guid, 0, rNode.SerialNr, 0, 16);
							// Only new nodes are added to the list; known ones were updated in
							// place.
							if (!isCnode)
							{
								_nodeList.Add(rNode);
							}
						}
						catch (Exception err)
						{
							RenriRa.Log(Frame.Header.Src.node, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "IQNetNode instantiation", err.ToString());
						}
					} //lock

					// Handshake for new nodes, outside the lock. The outgoing socket is opened
					// when direct connect was chosen, then the node is sent a guaranteed disco and
					// a keep-alive start request.
					if (rNode != null && rNode.NodeAddr != 0 && !isCnode)
					{
						try
						{
							if (connect == true)
							{
								rNode.AsyncOpenSocket();
							}

							SendDisco(IQDisco.Node, FLAGS.IQMSGFLAG_GUARANTEED);
							SendStartKeepAlives(IQDisco.Node, FLAGS.IQMSGFLAG_GUARANTEED);

							if (proxyConnection && (ProxyNodeAddr != 0))
							{
								// On a proxy instance, every new node other than the proxy device
								// is logged as reachable only through the proxy.
								if (Frame.Header.Src.node != ProxyNodeAddr)
								{
									// device is not on our NIC, if Meter Server is used, there will only be
									// 1 subscriber node which is us (not a proxy)
									RenriRa.Log(IQDisco.Node, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "Proxy Device",
									"A Device discovered through the proxy but has no NIC configured." + Environment.NewLine +
									"This means meter data cannot be received from the Device." + Environment.NewLine +
									"Please use Tool/Options/Manage Connections to add " + LocalIPAddr + " to the Ethernet Interfaces list.");
								}
							}
						}
						catch (Exception err)
						{
							RenriRa.Log(IQDisco.Node, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "IQTCP", err.ToString());
						}
					}

					// Add SessionNode based on Source Address for Packets that are routed thru this Protocol
					// Ex. do not include proxy connections
					if (!isCnode)
					{
						// New nodes register their disco and network info with the router's
						// sessions, which lets the keep-alive thread replay them later.
						Router RoutingNetwork = Router.GlobalNetwork;
						RoutingNetwork.Sessions.SetDiscoInfo(Frame.Header.Src.node, Frame, NetInfo, this);
						// The cost passed on is the announced cost plus 1 on proxy instances and
						// plus 2 on NIC instances. For example, a disco with Cost 1 is reported as
						// 2 through a proxy and as 3 directly.
						if (ConnectionActive != null)
							if (proxyConnection)
							{
								if (!ConnectionActive(this, IQDisco.Node, (ushort)(IQDisco.Cost + 1), IQDisco.Guid.Guid))
									RemoveNode(IQDisco.Node, NetInfo.MacAddr);
							}
							else
							{
								if (!ConnectionActive(this, IQDisco.Node, (ushort)(IQDisco.Cost + 2), IQDisco.Guid.Guid))
									RemoveNode(IQDisco.Node, NetInfo.MacAddr);
							}
					}
				}

				// Try to process incoming GOODBYE's
				if (Frame.Header.Method == (byte)METHOD.M_GOODBYE)
				{
					// A GOODBYE marks every node under that source address and queues each one,
					// with its children, for removal on the next tick; the frame is still posted.
					lock (_nodeList)
					{
						IQNetNode[] nodes = _nodeList.NodesByID(Frame.Header.Src.node);
						foreach (IQNetNode node in nodes)
						{
							node.SeenGoodbye = true;
							FireConnectionInactive(node);
						}
					}
				}
				// Frames that get this far, discos included, go to the inbound queue through
				// InboundPut.
				PostIncomingMessage(Frame);
			}
			catch (Exception err)
			{
				RenriRa.Log((ushort)0, logType.ERROR, logCategory.CAT_FAILED_FUNCTION_CALL, logPriority.IMMEDIATE, DateTime.Now, "HandleIncomingMessage", err.ToString());
			}
		}

		/// <summary>
		/// An address is reachable directly if it lies in the local subnet, in the subnet of any
		/// registered proxy host (using the local mask), or in the static route collection.
		/// </summary>
		private bool CanTCPConnect(long addr)
		{
			bool result;
			result = IsInSubnet(addr) || IsInProxySubnet(addr);
			if (!result)
			{
				result = StaticRouteCollection.GetInstance().Exists(addr);
			}
			return result;
		}

		/// <summary>
		/// Finds the first top-level node (no Parent) whose DestIPAddr is the sender's IP and whose
		/// address differs from the disco's node. It then creates a child node that reaches the
		/// disco's node through that sender IP and adds it to the parent's Children. Returns null
		/// if no parent matches.
		/// </summary>
		private IQNetNode AttemptBridging(M_IQINFO_DISCO disco, TCPIPNetworkInfo NetInfo, string sender)
		{
			IPAddress senderIp = IPAddress.Parse(sender);
			IQNetNode retVal = null;
			// If there is only one parent and the sender is a child (?), connect being bridged to parent
			foreach (IQNetNode node in _nodeList.NodesByID((ushort)0))
			{
				if (node.DestIPAddr.Equals(senderIp) && node.NodeAddr != disco.Node && node.Parent == null)
				{
					retVal = new IQNetNode(disco.Node, LocalIPAddr, senderIp, this, connectionTimeout, disco.Cost);
					retVal.Parent = node;
					retVal.SubnetMask = NetInfo.SubnetMask;
					retVal.Gateway = NetInfo.Gateway;
					retVal.UseDHCP = NetInfo.UseDHCP;
					Buffer.BlockCopy(NetInfo.MacAddr, 0, retVal.MacAddr, 0, 6);
					Buffer.BlockCopy(disco.Guid.Guid, 0, retVal.SerialNr, 0, 16);
					node.Children.Add(retVal);
					break;
				}
			}
			return retVal;
		}

		// Is there a node that has this node routed to it? Used with bridging
		private bool IsNodeRouted(ushort nodeID)
		{
			foreach (IQNetNode parentNode in _nodeList.NodesByID((ushort)0))
			{
				// Do we have a child node defined in this node?
				IQNetNode[] childNodes = parentNode.Children.NodesByID(nodeID);
				foreach (IQNetNode childNode in childNodes)
				{
					return true;
				}
			}
			return false;
		}

		private bool IsInSubnet(long addr)
		{
			bool result = (addr & LocalSubnetMask.Address) == (LocalIPAddr.Address & LocalSubnetMask.Address);

			return result;
		}

		/// <summary>
		/// The local subnet mask is applied to each parsable proxy host string; entries that are
		/// not IP strings are skipped.
		/// </summary>
		private bool IsInProxySubnet(long addr)
		{
			lock (proxyHostList)
			{
				IPAddress ipAddr;
				foreach (string strProxy in proxyHostList)
				{
					if (IPAddress.TryParse(strProxy, out ipAddr))
					{
						if ((addr & LocalSubnetMask.Address) == (ipAddr.Address & LocalSubnetMask.Address))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first child registered under nodeID in any top-level node's Children, or
		/// null.
		/// </summary>
		private IQNetNode RoutedNode(ushort nodeID)
		{
			foreach (IQNetNode parentNode in _nodeList.NodesByID((ushort)0))
			{
				// Do we have a child node defined in this node?
				IQNetNode childNode = parentNode.Children.FirstNodeByID(nodeID);
				if (childNode != null)
				{
					return childNode;
				}
			}
			return null;
		}

		/// <summary>
		/// Picks another running instance on the same local IP whose proxyConnection differs from
		/// lookingForNIC, which callers set to their own proxyConnection. A proxy caller therefore
		/// gets a NIC instance. A NIC caller gets a proxy instance, skipping proxies whose host
		/// parses to an IP other than netInfo's.
		/// </summary>
		private IQTCP FindSiblingIQTCP(bool lookingForNIC, TCPIPNetworkInfo netInfo)
		{
			IQTCP current = null;
			lock (ExtentSet)
			{
				foreach (IQTCP item in ExtentSet)
				{
					if (!item.Equals(this)
						&& item.proxyConnection != lookingForNIC
						&& item.LocalIPAddr.Equals(this.LocalIPAddr))
					{
						if (!lookingForNIC && item.proxyConnection)
						{
							IPAddress ip;
							// skip proxies that don't lead to the given address
							if (!string.IsNullOrEmpty(item.proxyHost)
								&& IPAddress.TryParse(item.proxyHost, out ip)
								&& !ip.Equals(netInfo.IPAddr))
							{
								continue;
							}
						}
						current = item;
						break;
					}
				}
			}
			return current;
		}

		// Tell newly discovered Device how to contact this PC, it might establish a proxy connection via a well-known
		// HiQnet port or use a static route
		private void NotifyProxiedDeviceOfNATAddress(M_IQINFO_DISCO Msg, TCPIPNetworkInfo netInfo)
		{
			if (!UseHiQnetListener)
			{
				return;
			}

			IQFRAME frame = MakeDisco(MyNodeAddress, new Guid(AppGuid), Msg.Node, FLAGS.IQMSGFLAG_INFORMATION);
			AppendNetworkInfo(frame);
			byte[] frameBytes = SANetNode.FrameToByteArray(frame);

			int status = ListenerSendUDP("Networking", frameBytes, frameBytes.Length, _hiQnetListener, (uint)LocalIPAddr.Address, MyNodeAddress, (uint)netInfo.IPAddr.Address, Msg.Node);
			if (status != S_OK)
			{
				RenriRa.Log(Msg.Node, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "Networking", "Meter data may not work for this Device.");
			}
		}

		/// <summary>
		/// Compares only the first 16 bytes. Both arrays must hold at least 16 bytes, or an
		/// IndexOutOfRangeException escapes.
		/// </summary>
		public bool IsSameGuid(byte[] guid1, byte[] guid2)
		{
			for (int i = 0; i < 16; i++)
			{
				if (guid1[i] != guid2[i])
				{
					return false;
				}
			}
			return true;
		}

		// the udpThread name is a bit misleading, its really the main switching location for
		// several classes of messages - both UDP and TCP based - it should probably be renamed
		// once some of the duplicate code is merged - for now its going to simply handle 
		// all ports
		private void udpThread()
		{
			// Polling receive loop for streams other than UDPStream, for example the proxy
			// TCPStream. Each pass reads the two header bytes (version and header length), then
			// the rest of the header, then the payload, all under lock(udpStream) so OutboundPut's
			// broadcast sends cannot interleave. Frames addressed to us go to
			// HandleIncomingMessage.
			int badVersionCount = 0;
			int backOffCounter = 0;
			while (running == true)
			{
				try
				{
					// Set to 100 after the proxy sends GOODBYE: 100 passes of 100 ms pause reading
					// for about 10 seconds.
					if (backOffCounter > 0)
					{
						Thread.Sleep(100);
						backOffCounter--;
						continue;
					}

					IQFRAME frame = new IQFRAME();
					PhyAddress Addr = null;

					lock (udpStream)
					{
						// Receive and parse the two byte header
						try
						{
							// Fewer bytes than a default header are waiting. On a UDPStream this
							// throws at once, so the stream is reopened. On other streams it only
							// counts passes and throws after more than 1000 of them; with the 1 ms
							// idle sleep that takes at least a second.
							if (udpStream.BytesAvailable() > 0 && udpStream.BytesAvailable() < IQNetHeader.HEADER_LEN_DEFAULT)
							{
								if (udpStream is UDPStream)
								{
									// This isn't an IQHeader size, so eat it up
									UDPStream udpS = (UDPStream)udpStream;
									PhyAddress phyAddr = udpS.CurrentFrameSourceIPAddr;

									if (phyAddr != null)
									{
										RenriRa.Log(0, logType.ERROR, logCategory.CAT_FAILED_FUNCTION_CALL, logPriority.MEDIUM, DateTime.Now, "udpStream message bad length",
											phyAddr.Address + ":" + phyAddr.Port);
									}
									else
									{
										RenriRa.Log(0, logType.ERROR, logCategory.CAT_FAILED_FUNCTION_CALL, logPriority.MEDIUM, DateTime.Now, "udpStream message bad length",
											"unknown address");
									}
									throw new Exception("udpThread(" +
										Thread.CurrentThread.ManagedThreadId +
										") fixing itself, a too-short message was received");
								}
							else if (++badVersionCount > 1000)
								{
									throw new Exception("udpThread(" +
										Thread.CurrentThread.ManagedThreadId +
										") fixing itself, a too-long message was received");
								}
							}

							// A full header length is available, so the partial-data counter
							// resets.
							if (udpStream.BytesAvailable() >= IQNetHeader.HEADER_LEN_DEFAULT)
							{
								badVersionCount = 0; // throw an error if this is happening too often
								byte[] headerbytes;
								byte[] headerbytesrest;
								headerbytes = udpStream.Receive(out Addr, 2, TIMEOUT);
								// A version byte of 1 flushes a UDP buffer and continues. On other
								// streams it raises NETWORK_API_INVALID_SOURCE; any other wrong
								// version throws a plain exception.
								if (headerbytes[0] != IQNET_CURRENT_VERSION)
								{
									if (headerbytes[0] == 1)
									{
										if (udpStream is UDPStream)
										{
											(udpStream as UDPStream).ClearBuffer();
											continue;
										}
										else
										{
											throw new NetworkException(NetworkException.CODES.NETWORK_API_INVALID_SOURCE);
										}
									}
									throw new Exception("udpThread(" +
										Thread.CurrentThread.ManagedThreadId +
										") from " + Addr.Address.ToString() + " bad version(" +
										headerbytes[0] + ")");
								}
								// The second byte is the header length. The bytes still to read
								// are that length minus the part counted before the type field, so
								// a non-positive remainder is rejected.
								if (headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD <= 0)
								{
									throw new Exception("udpThread(" +
										Thread.CurrentThread.ManagedThreadId +
										") from " + Addr.Address.ToString() + " bad header len(" +
										(headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD) + ")");
								}
								headerbytesrest = udpStream.Receive(out Addr,
									headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD, 25000);
								if (headerbytesrest == null)
								{
									throw new Exception("udpThread(" +
										Thread.CurrentThread.ManagedThreadId +
										") from " + Addr.Address.ToString() + " bad header len(" +
										(headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD) + ")");
								}
								// Rebuilds the full header from the two leading bytes and the
								// remainder, so it can be validated before the header object is
								// created.
								byte[] header = new byte[headerbytesrest.Length + IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD];
								header[0] = headerbytes[0];
								header[1] = headerbytes[1];

								Buffer.BlockCopy(headerbytesrest, 0, header, IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD, headerbytesrest.Length);

								// An unparseable header is answered with an error packet to the
								// sender before the exception triggers a stream reset.
								if (!IQNetHeader.IsHeaderParseable(header))
								{
									// unparseable header, flush it and send an error packet back flagged as
									// a bad packet type

									IQMessaging.SendErrorMessageHeaderBad(header, Addr, null);
									throw new Exception("udpThread(" +
										Thread.CurrentThread.ManagedThreadId +
										") from " + Addr.Address.ToString() + " unparseable header(len=" +
										headerbytes[1] + ")");
								}
								frame.Header = new IQNetHeader(headerbytes[0], headerbytes[1],
									headerbytesrest);

							}
							else
							{
								// On a proxy, an empty stream is checked for a lost connection. A
								// null stream or a disconnected socket triggers
								// connectProxy(false), which opens a new TCP connection.
								if (proxyConnection)
								{
									bool reconnect = false;
									TCPStream proxyStream = (TCPStream)udpStream;
									if (proxyStream == null)
									{
										reconnect = true;
									}
									else
									{
										Socket conn = proxyStream.GetSocket();
										if (conn == null || !conn.Connected)
										{
											reconnect = true;
										}
									}
									if (reconnect)
									{
										//attempt to reconnect the proxy connection
										try
										{
											connectProxy(false);
										}
										catch (Exception err)
										{
											throw err;
										}
										continue;
									}
								}
								Thread.Sleep(1);
								continue;
							}
						}
						catch (Exception err)
						{
							// Proxy failures are rethrown to the outer catch, which reports the
							// failure and ends the thread. Other streams are closed after 100 ms
							// and reopened on the broadcast address unless Stop has run.
							if (proxyConnection)
							{
								throw err;
							}

							RenriRa.Log(err, "IQTCP udpStream.Received failed (will be closed and re-opened) on header");
							
							Thread.Sleep(100);
							udpStream.Close();

							if (!running)
								return;

							PhyAddress broadcastaddr = new PhyAddress(Router.NetworkPrefs.BroadcastAddress, (ushort)3804);
							PhyAddress localAddr = new PhyAddress(LocalIPAddr, serverPort);
							udpStream = Phy.getStream(localAddr, broadcastaddr, 1, connectionTimeout);
							continue;
						}

						// Receive the payload
						uint payloadSize = (uint)(frame.Header.TotalPacketLength - frame.Header.HeaderLen);
						if (payloadSize > 0)
						{
							try
							{
								if (payloadSize > MAX_MESSAGE_SIZE)
								{
									IQMessaging.SendErrorMessageHeaderBad(frame.Header.ToByteArray(), Addr, "Payload too long");
									throw new NetworkException(NetworkException.CODES.PHY_GENERAL_ERROR);
								}
								// A TCPStream reads the payload at once with TIMEOUT. Other
								// streams poll for the full payload: --count runs 19 times with 20
								// ms sleeps, about 380 ms, before giving up.
								int count = 20;
								while (--count > 0
									&& running
									&& udpStream != null
									&& !udpStream.Closing)
								{
									if (udpStream is TCPStream || udpStream.BytesAvailable() >= payloadSize)
									{
										frame.Payload = udpStream.Receive((int)payloadSize, TIMEOUT);
										break;
									}

									Thread.Sleep(20);
								}
								// A missing, short or abandoned payload is reported to the sender
								// and raised as PHY_TIMEOUT, which the handler below treats as a
								// broken stream.
								if (count <= 0 || !running || udpStream == null || udpStream.Closing ||
									frame.Payload == null ||
									frame.Payload.Length < payloadSize)
								{
									IQMessaging.SendErrorMessageHeaderBad(frame.Header.ToByteArray(), Addr, "Payload too short");
									throw new NetworkException(NetworkException.CODES.PHY_TIMEOUT);
								}
							}
							catch (NetworkException)
							{
								// Network errors close the stream and reopen it: proxies reconnect
								// and ignore reconnect failures, while other streams rebind on the
								// broadcast address.
								udpStream.Close();
								Thread.Sleep(100);

								// Attempt reopen
								if (proxyConnection)
								{
									try
									{
										connectProxy(false);
									}
									catch
									{
									}
								}
								else
								{
									PhyAddress broadcastaddr = new PhyAddress(Router.NetworkPrefs.BroadcastAddress, (ushort)3804);
									PhyAddress localAddr = new PhyAddress(LocalIPAddr, serverPort);
									udpStream = Phy.getStream(localAddr, broadcastaddr, 1, connectionTimeout);
								}
								continue;
							}
							catch (Exception)
							{
								// Any other payload error just drops the frame and moves on to the
								// next pass.
								continue;
							}
						}
					}

					// This filter passes frames for our node, node 0 and broadcast;
					// HandleIncomingMessage applies its own destination check.
					if (frame.Header.Dest.node == myNodeAddress || frame.Header.Dest.node == 0 || frame.Header.Dest.node == (ushort)IQConstants.ADDR_BROADCAST)
					{
						//Add bailout here if we are requested to leave
						if (frame.Header.Method == (int)METHOD.M_GOODBYE && proxyConnection == true && frame.Header.Src.node == ProxyNodeAddr)
						{
							// A GOODBYE from the proxy node closes the stream and starts the
							// 10-second back-off, provided a node under that address is marked
							// isProxyChild.
							lock (_nodeList)
							{
								IQNetNode[] nodes = _nodeList.NodesByID(frame.Header.Src.node);
								foreach (IQNetNode node in nodes)
								{
									if (node.isProxyChild)
									{
										udpStream.Close();
										backOffCounter = 100;
									}
								}
							}
						}
						HandleIncomingMessage(Addr.Address, frame, null);
					}

				}
				catch (Exception err)
				{
					// On a proxy, any unhandled error ends this thread. The failure event is
					// raised on a new thread so subscribers run independently of this returning
					// loop.
					if (proxyConnection)
					{
						_startException = err;

						// while running, if an error occurs on a proxy udpStream,
						//  we need to notify our in project host that a proxyconnection error occurred
						//  the project host can decide if the error is significant by using isNetworkAlive
						_pcfts = new ThreadStart(RaiseProxyConnectionFailed);
						_pcft = new Thread(_pcfts);
						_pcft.Start();

						return;
					}
					RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "udpThread", err.ToString());
				}
			}
			// Runs only after the loop exits because running went false.
			if (udpStream is UDPStream)
			{
				(udpStream as UDPStream).Dispose();
			}
		}

		private Thread _pcft;
		private ThreadStart _pcfts;
		private ushort proxyNodeAddr;
		private int connectionTimeout;

		/// <summary>
		/// Runs on its own thread. It falls back to PHY_GENERAL_ERROR when no exception was
		/// recorded and unregisters this proxy host before notifying subscribers with the host and
		/// port.
		/// </summary>
		private void RaiseProxyConnectionFailed()
		{
			try
			{
				IPAddress ipAddr = IPAddress.None;
				IPAddress.TryParse(ProxyHost, out ipAddr);
				if (_startException == null)
				{
					// should not occur
					_startException = new NetworkException(NetworkException.CODES.PHY_GENERAL_ERROR);
				}

				// during startup, we may be within a using for a WinForm so we give the subscribers the chance do dispose of 
				//  out for us during shutdown.
				// but we can't wait for the form to Close(), so we remove this entry from the proxyHostList to prevent IsFrameThisSA's
				//  using our proxy
				RemoveProxyHostListEntry(this);
				if (ProxyConnectionFailed != null)
				{
					ProxyConnectionFailed(new IPEndPoint(ipAddr, ProxyPort), _startException);
				}

				_pcfts = null;
				_pcft = null;
			}
			catch (Exception err)
			{
				RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, "RaiseProxyConnectionFailed", err.ToString());
			}
		}

		/// <summary>
		/// Rewrites a disco payload in place: cost 1 (2 for a proxy broadcast), the requested
		/// keep-alive rate, this node, MAX_MESSAGE_SIZE, the application GUID and NetworkID 1. It
		/// then appends this NIC's TCPIPNetworkInfo, giving the disco-then-network-info layout that
		/// HandleIncomingMessage splits. A null payload is left unchanged.
		/// </summary>
		private void AppendNetworkInfo(IQFRAME Frame)
		{
			M_IQDATA_DISCO DiscoObj = new M_IQDATA_DISCO();
			if (Frame.Payload == null)
				return;
			DiscoObj.FromByteArray(Frame.Payload);
			DiscoObj.Twiddle();
			DiscoObj.Cost = (byte)1;
			if (proxyConnection && Frame.Header.Dest.node == (ushort)IQConstants.ADDR_BROADCAST)
				DiscoObj.Cost = 2;
			DiscoObj.KeepAlivePeriod = REQUESTED_KEEP_ALIVE_RATE;
			DiscoObj.Node = myNodeAddress;
			DiscoObj.MaxMessageSize = MAX_MESSAGE_SIZE;
			Buffer.BlockCopy(_appGuid, 0, DiscoObj.Guid.Guid, 0, 16);
			DiscoObj.NetworkID = 1;
			DiscoObj.Twiddle();
			Frame.Payload = DiscoObj.ToByteArray();

			TCPIPNetworkInfo bcastInfo = new TCPIPNetworkInfo();
			bcastInfo.IPAddr = LocalIPAddr;
			bcastInfo.SubnetMask = LocalSubnetMask;
			bcastInfo.Gateway = LocalGateway;
			bcastInfo.UseDHCP = LocalDHCP;
			Buffer.BlockCopy(LocalMacAddr, 0, bcastInfo.MacAddr, 0, 6);
			byte[] netInfo = bcastInfo.ToByteArray();
			byte[] newFrameData = new byte[Frame.Payload.Length + netInfo.Length];
			Frame.Payload.CopyTo(newFrameData, 0);
			netInfo.CopyTo(newFrameData, Frame.Payload.Length);
			Frame.Payload = newFrameData;
		}

		/// <summary>
		/// Sends broadcasts over udpStream. On a proxy with a known proxy node they go only to that
		/// node, and through the listener when there is no stream. Unicasts go to the IQNetNode
		/// sockets registered under the destination address. Disco and senddata payloads first get
		/// this NIC's info through AppendNetworkInfo.
		/// </summary>
		protected override void OutboundPut(IQFRAME FrameIn)
		{
			// Frames flagged doNotRoute are dropped here without any send.
			if (FrameIn.doNotRoute)
			{
				return;
			}

			IQFRAME Frame = new IQFRAME(FrameIn);
			if (Frame.Header.Method == (byte)METHOD.M_INFO ||
				Frame.Header.Method == (byte)METHOD.M_SENDDATA)
			{
				AppendNetworkInfo(Frame);
			}
			// Broadcasts and M_REQUESTZONE requests have the guaranteed flag cleared. Every other
			// frame has it set, so a unicast M_GET built with flags 0 leaves with
			// IQMSGFLAG_GUARANTEED.
			if (Frame.Header.Dest.node == (ushort)IQConstants.ADDR_BROADCAST || Frame.Header.Method == (ushort)VALRIBEX.METHOD.M_REQUESTZONE)
			{
				Frame.Header.Flags = (ushort)(((int)Frame.Header.Flags) & (~(int)FLAGS.IQMSGFLAG_GUARANTEED));
			}
			else
			{
				// point-to-point messages are always sent guaranteed
				Frame.Header.Flags = (ushort)(((int)Frame.Header.Flags) | (int)FLAGS.IQMSGFLAG_GUARANTEED);
			}

			// The buffer is sized from the header's TotalPacketLength; the payload fills
			// everything after HeaderLen.
			int size = (int)(Frame.Header.TotalPacketLength);
			ushort destNode = Frame.Header.Dest.node;

			byte[] newBuf = new byte[size];
			Buffer.BlockCopy(Frame.Header.ToByteArray(), 0, newBuf, 0, (int)Frame.Header.HeaderLen);
			if (Frame.Payload != null)
			{
				Buffer.BlockCopy(Frame.Payload, 0, newBuf, (int)Frame.Header.HeaderLen, size - Frame.Header.HeaderLen);
			}

			if (Frame.Header.Dest.node == IQConstants.ADDR_BROADCAST)
			{
				if (udpStream != null)
				{
					lock (udpStream)
					{
						// Once the proxy node is known, broadcasts on a proxy TCP stream go only
						// to that node's connection. If no node entry matches, the frame falls
						// through to udpStream.Send.
						if (proxyConnection && udpStream is TCPStream && ProxyNodeAddr != (ushort)0)
						{
							lock (_nodeList)
							{
								IQNetNode[] nodes = _nodeList.NodesByID(ProxyNodeAddr);

								foreach (IQNetNode node in nodes)
								{
									// send only to the proxy
									if (node.NodeAddr == ProxyNodeAddr)
									{
										node.AsyncSendFrame(newBuf);
										node.LastSent = DateTime.Now;
										return;
									}
								}
							}
						}
						try
						{
							// IOExceptions from the send are logged only on NIC instances and
							// ignored on proxies.
							udpStream.Send(newBuf, size, TIMEOUT);
						}
						catch (System.IO.IOException exc)	//happens a lot on system shutdown when socket already closed
						{
							if (!proxyConnection)
							{
								RenriRa.Log(Frame.Header.Src.node, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "udpStream.Send", exc.Message);
							}
						}
					}
				}
				else if (UseHiQnetListener && (_hiQnetListener != null))
				{
					// In listener mode with no stream, broadcasts go out through the HQLClient. If
					// there is neither a stream nor a listener, the broadcast is not sent.
					ListenerSendBroadcastUDP("IQTCP.OutboundPut", newBuf, newBuf.Length, _hiQnetListener, (uint)LocalIPAddr.Address, myNodeAddress);
					return;
				}
			}
			else
			{
				lock (_nodeList)
				{
					// M_INFO goes to every node entry returned for the destination address. Any
					// other method goes only to the first entry.
					IQNetNode[] nodes = _nodeList.NodesByID(destNode);
					foreach (IQNetNode node in nodes)
					{
						// special case, need to convert FUNCTYPE IQ_SERVICE_MISC to NODE type header so 
						// any devices will succeed passing the source param
						// note: cannot twiddle packet here because we are within a comm thread
						if (Frame.Header.Method == (ushort)VALRIBEX.METHOD.M_REQUESTZONE)
						{
							// Only the serialized copy in newBuf is patched, after the header was
							// copied in; Frame itself keeps its header.
							newBuf[12] = (byte)0xff;
							newBuf[13] = (byte)0xff;
						}
						// LastSent is stamped so that CheckNodeAlive only schedules this node's
						// next keep-alive once keepAliveRate has passed again.
						node.AsyncSendFrame(newBuf);
						node.LastSent = DateTime.Now;

						// only send to 1 node
						if (Frame.Header.Method != (int)METHOD.M_INFO)
						{
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Targets IP 0xffffffff and node 0xffff, the wildcard values that
		/// IsFrameThisSAThisEndpoint accepts.
		/// </summary>
		public static int ListenerSendBroadcastUDP(string proc, byte[] newBuf, int len, HQLClient hqlClient, uint localIPAddr, ushort nodeAddr)
		{
			return ListenerSendUDP(proc, newBuf, len, hqlClient, localIPAddr, nodeAddr, 0xffffffff, 0xffff);
		}

		/// <summary>
		/// Copies the frame into unmanaged memory, then calls HQLClient.SendHiQnetFrame with the
		/// source and target addresses. Returns the client's status, logging any nonzero value, or
		/// S_FAIL if something throws first.
		/// </summary>
		public static int ListenerSendUDP(string proc, byte[] newBuf, int len, HQLClient hqlClient, uint localIPAddr, ushort nodeAddr, uint destIPAddr, ushort destNodeAddr)
		{
			int status = S_FAIL;
			FrameInfo frameInfo = new FrameInfo();
			try
			{
				frameInfo.frameLength = len;
				frameInfo.frame = Marshal.AllocHGlobal(frameInfo.frameLength);
				Marshal.Copy(newBuf, 0, frameInfo.frame, frameInfo.frameLength);
				frameInfo.ipAddressSource = localIPAddr;
				frameInfo.nodeAddressSource = nodeAddr;
				frameInfo.ipAddressTarget = destIPAddr;
				frameInfo.nodeAddressTarget = destNodeAddr;
				status = hqlClient.SendHiQnetFrame(ref frameInfo);
				if (status != S_OK)
				{
					RenriRa.Log(nodeAddr, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, proc, "_hiQnetListener.SendHiQnetFrame()=" + status);
				}
				return status;
			}
			catch (Exception err)
			{
				RenriRa.Log(nodeAddr, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, proc, err.ToString());
				return status;
			}
			finally
			{
				// The unmanaged buffer is freed on every path, including failures after the
				// allocation.
				if (frameInfo.frame != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(frameInfo.frame);
				}
			}
		}

		/// <summary>
		/// For address 0 it fills the ref parameters with this NIC's data, Connected false and a
		/// clone of the application GUID. Otherwise it uses the first node registered under AnAddr.
		/// For an unknown address the ref parameters are left untouched.
		/// </summary>
		public void GetNetworkInfo(ushort AnAddr,
									 ref byte[] ASerialNr,
									 ref bool Connected,
									 ref TCPIPNetworkInfo NetInfo)
		{
			if (AnAddr == 0)
			{
				ASerialNr = (byte[])_appGuid.Clone();
				Connected = false;
				NetInfo = new TCPIPNetworkInfo();
				NetInfo.UseDHCP = LocalDHCP;
				Buffer.BlockCopy(LocalMacAddr, 0, NetInfo.MacAddr, 0, 6);
				NetInfo.IPAddr = LocalIPAddr;
				NetInfo.SubnetMask = LocalSubnetMask;
				NetInfo.Gateway = LocalGateway;

				return;
			}

			lock (_nodeList)
			{
				IQNetNode[] nodes = _nodeList.NodesByID(AnAddr);

				foreach (IQNetNode node in nodes)
				{
					ASerialNr = (byte[])node.SerialNr.Clone();
					Connected = node.Connected;
					NetInfo = new TCPIPNetworkInfo();
					NetInfo.UseDHCP = node.UseDHCP;
					Buffer.BlockCopy(node.MacAddr, 0, NetInfo.MacAddr, 0, 6);
					NetInfo.IPAddr = node.DestIPAddr;
					NetInfo.SubnetMask = node.SubnetMask;
					NetInfo.Gateway = node.Gateway;
					break;
				}
			}
		}

		public void GetNetworkInfoString(ushort AnAddr,
									 ref byte[] ASerialNr,
									 ref bool Connected,
									 ref String NetInfoSt)
		{
			if (AnAddr == 0)
			{
				ASerialNr = (byte[])_appGuid.Clone();
				Connected = false;
				NetInfoSt = String.Format("DHCP={0},MAC={1},IP={2},Subnet={3},Gateway={4}",
												LocalDHCP.ToString(),
												MacAddress.FormatMacAddress(LocalMacAddr, '-'),
												LocalIPAddr.ToString(),
												LocalSubnetMask.ToString(),
												LocalGateway.ToString());
				return;
			}

			lock (_nodeList)
			{
				IQNetNode[] nodes = _nodeList.NodesByID(AnAddr);
				foreach (IQNetNode node in nodes)
				{
					ASerialNr = (byte[])node.SerialNr.Clone();
					Connected = node.Connected;
					NetInfoSt = String.Format("DHCP={0},MAC={1},IP={2},Subnet={3},Gateway={4}",
													node.UseDHCP.ToString(),
													MacAddress.FormatMacAddress(node.MacAddr, '-'),
													node.DestIPAddr.ToString(),
													node.SubnetMask.ToString(),
													node.Gateway.ToString());
					break;
				}
			}
		}

		/// <summary>
		/// Reuses the given frame: stamps the current version, adds the error flag to Flags, and
		/// replaces the payload with the message encoded as UTF-16 before routing it through
		/// OutboundPut.
		/// </summary>
		public void SendErrorFrame(IQFRAME errorFrame, string message)
		{
			errorFrame.Header.Version = IQNET_CURRENT_VERSION;
			errorFrame.Header.Flags += (ushort)FLAGS.IQMSGFLAG_ERROR;
			errorFrame.Payload = Encoding.Unicode.GetBytes(message.ToCharArray());
			OutboundPut(errorFrame);
		}

		/// <summary>
		/// Sends an M_GETATTR_MULTI with an empty state-variable list to the node.
		/// HandleIncomingMessage sends this right after its disco reply to each new node.
		/// </summary>
		public void SendStartKeepAlives(ushort NodeAddr, ushort flags)
		{
			IQFRAME SvFrame = new IQFRAME();
			SvFrame.Header.Version = IQNET_CURRENT_VERSION;

			// Source Address
			SvFrame.Header.Src = new IQNetAddress(myNodeAddress, 0);

			// Destination Address
			SvFrame.Header.Dest = new IQNetAddress(NodeAddr, 0);

			SvFrame.Header.Method = (ushort)METHOD.M_GETATTR_MULTI;
			SvFrame.Header.Flags += flags;
			IQMessaging.ApplySessionNoToFrameHeader(SvFrame.Header);

			// Create the Message and apply the Payload
			M_IQDATA_MULTISVGET SVGET = new M_IQDATA_MULTISVGET();
			SVGET.NumSVs = 0;
			SVGET.SvList = new ushort[0];
			SVGET.Twiddle();

			SvFrame.Payload = SVGET.ToByteArray();
			OutboundPut(SvFrame);
		}

		/// <summary>
		/// Sends an M_GET for the single attribute ID 22, from sub-address 1 of this node.
		/// </summary>
		public void SendGetConfigState(ushort NodeAddr, ushort flags)
		{
			IQFRAME SvFrame = new IQFRAME();
			SvFrame.Header.Version = IQNET_CURRENT_VERSION;

			// Source Address
			SvFrame.Header.Src = new IQNetAddress(myNodeAddress, 1);

			// Destination Address
			SvFrame.Header.Dest = new IQNetAddress(NodeAddr, 0);

			SvFrame.Header.Method = (ushort)METHOD.M_GET;
			SvFrame.Header.Flags += flags;
			IQMessaging.ApplySessionNoToFrameHeader(SvFrame.Header);

			// Create the Message and apply the Payload
			M_IQDATA_GETATTRIBUTES attr = new M_IQDATA_GETATTRIBUTES();
			attr.AIDs = new ushort[1];
			attr.AIDs[0] = (ushort)22;
			attr.Twiddle();

			SvFrame.Payload = attr.ToByteArray();
			OutboundPut(SvFrame);
		}

		/// <summary>
		/// Requests an event-log subscription with interest mask 7, sized by
		/// RenriRa.MaxMessageLength.
		/// </summary>
		public void SendSubscribeEventLog(ushort NodeAddr, ushort flags)
		{
			// construct a frame requesting an event log subscription

			IQFRAME SvFrame = new IQFRAME();
			SvFrame.Header.Version = IQNET_CURRENT_VERSION;

			// Source Address
			SvFrame.Header.Src = new IQNetAddress(myNodeAddress, 0);

			// Destination Address
			SvFrame.Header.Dest = new IQNetAddress(NodeAddr, 0);
			SvFrame.Header.Method = (ushort)METHOD.M_SUBSCRIBEEVENTLOG;
			SvFrame.Header.Flags += flags;
			IQMessaging.ApplySessionNoToFrameHeader(SvFrame.Header);

			// Create the Message and apply the Payload
			M_IQDATA_SUBSCRIBEEVENTLOG ev = new M_IQDATA_SUBSCRIBEEVENTLOG();
			ev.InterestMask = 7u;
			ev.MaxMessageSize = RenriRa.MaxMessageLength;
			ev.Twiddle();

			SvFrame.Payload = ev.ToByteArray();
			OutboundPut(SvFrame);
		}

		/// <summary>
		/// Only the node and the keep-alive period are filled here. OutboundPut's AppendNetworkInfo
		/// then sets cost, GUID, maximum message size and NetworkID, and appends the NIC info.
		/// </summary>
		public void SendDisco(ushort NodeAddr, ushort flags)
		{
			//construct a new frame of type M_INFO
			IQFRAME SvFrame = new IQFRAME();
			SvFrame.Header.Version = IQNET_CURRENT_VERSION;
			SvFrame.Header.Src = new IQNetAddress(myNodeAddress, 0);
			SvFrame.Header.Dest = new IQNetAddress(NodeAddr, 0);
			SvFrame.Header.Method = (byte)METHOD.M_INFO;
			SvFrame.Header.Flags += flags;
			IQMessaging.ApplySessionNoToFrameHeader(SvFrame.Header);

			//construct the payload for the M_INFO message -- only the HTAG_IQDATA_DISCO to be appended!!
			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = myNodeAddress;
			disco.KeepAlivePeriod = REQUESTED_KEEP_ALIVE_RATE;
			disco.Twiddle();
			SvFrame.Payload = disco.ToByteArray();
			OutboundPut(SvFrame);
		}

		/// <summary>
		/// Built the same way as SendDisco. The keep-alive thread broadcasts it every 60 seconds.
		/// </summary>
		public void SendDiscoFailsafe(ushort NodeAddr, ushort flags)
		{
			IQFRAME SvFrame = new IQFRAME();
			SvFrame.Header.Version = IQNET_CURRENT_VERSION;

			// Source Address
			SvFrame.Header.Src = new IQNetAddress(myNodeAddress, 0);

			// Destination Address
			SvFrame.Header.Dest = new IQNetAddress(NodeAddr, 0);
			SvFrame.Header.Method = (byte)METHOD.M_INFO;
			SvFrame.Header.Flags += flags;
			IQMessaging.ApplySessionNoToFrameHeader(SvFrame.Header);

			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = myNodeAddress;
			disco.KeepAlivePeriod = REQUESTED_KEEP_ALIVE_RATE;
			disco.Twiddle();

			SvFrame.Payload = disco.ToByteArray();
			OutboundPut(SvFrame);
		}

		/// <summary>
		/// Any child Devices that didn't make a broadcast (likely because there is no NIC they can broadcast 
		/// out), send a unicast disco so it will stay alive.
		/// 
		/// The static route UDP address is used
		/// </summary>
		private void SendUnicastUDPDiscos()
		{
			// Proxy instances skip this: their discos travel over the proxy stream.
			if (proxyConnection)
			{
				return;
			}
			// gather list of child device ips previously seen
			List<IPAddress> childIpList = new List<IPAddress>();
			lock (ExtentSet)
			{
				foreach (object item in ExtentSet)
				{
					IQTCP tcp = (IQTCP)item;
					foreach (IQNetNode child in _nodeList.NodesByID((ushort)0))
					{
						childIpList.Add(child.DestIPAddr);
					}
				}
			}

			// gather list of static route ips
			List<IPEndPoint> ipList = StaticRouteCollection.GetInstance().GetStaticRouteList();

			// for each entry in childIpList, remove from ipList if it exists
			// what remains is the list of ips that didn't come in via broadcast
			// and after the removal process, perform a unicast udp up to 
			// the so-far-remaining ipList
			//
			// as an alternative, instead of a removal process, we could just always
			// send to all the ips (regardless of whether it was already in childIpList)
			// since the childIpList ips should also be in the static route collection list
			foreach (IPAddress ip in childIpList)
			{
				ipList.Remove(new IPEndPoint(ip.Address, 3804));
			}

			if (ipList.Count == 0)
			{
				return;
			}

			// The disco is addressed to broadcast with no flags and carries this NIC's info. It is
			// serialized here rather than through OutboundPut because it leaves over a separate
			// datagram socket.
			IQFRAME frame = new IQFRAME();
			frame.Header.Version = IQNET_CURRENT_VERSION;
			frame.Header.Src = new IQNetAddress(myNodeAddress, 0);
			frame.Header.Dest = new IQNetAddress((ushort)IQConstants.ADDR_BROADCAST, 0);
			frame.Header.Method = (byte)METHOD.M_INFO;
			frame.Header.Flags = 0;
			IQMessaging.ApplySessionNoToFrameHeader(frame.Header);

			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = myNodeAddress;
			disco.KeepAlivePeriod = REQUESTED_KEEP_ALIVE_RATE;
			disco.Twiddle();
			frame.Payload = disco.ToByteArray();
			AppendNetworkInfo(frame);

			int frameLength = (int)(frame.Header.TotalPacketLength);
			ushort node = (ushort)frame.Header.Dest.node;
			byte[] newBuf = new byte[frameLength];
			Buffer.BlockCopy(frame.Header.ToByteArray(), 0, newBuf, 0,
				(int)frame.Header.HeaderLen);
			if (frame.Payload != null)
			{
				Buffer.BlockCopy(frame.Payload, 0, newBuf, (int)frame.Header.HeaderLen,
					(frameLength) - frame.Header.HeaderLen);
			}

			using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				try
				{
					// Binding to LocalIPAddr with port 0 sends from this NIC on an ephemeral port.
					// There is a 1 ms pause between endpoints, and any socket error ends the whole
					// batch and is logged.
					IPEndPoint localEP = new IPEndPoint(LocalIPAddr, 0);
					s.Bind(localEP);
					foreach (IPEndPoint ep in ipList)
					{
						System.Threading.Thread.Sleep(1);
						s.SendTo(newBuf, ep);
					}
				}
				catch (Exception err)
				{
					string socExcInfo = (err is System.Net.Sockets.SocketException)
						? ("Static Routes:" + ((System.Net.Sockets.SocketException)err).ErrorCode)
						: "Static Routes";
					RenriRa.Log((ushort)0, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, DateTime.Now, socExcInfo, err.ToString());
				}
				finally
				{
					try
					{
						s.Close();
					}
					catch
					{
					}
				}
			}
		}

		public void SendEventLogMessage(ushort NodeAddr, ushort flags)
		{
			// construct a frame containing HTAG_BE_DEVMSG_EVENTLOGSUBSCRIPTIONDATA

			IQFRAME SvFrame = new IQFRAME();
			SvFrame.Header.Version = IQNET_CURRENT_VERSION;

			// Source Address
			SvFrame.Header.Src = new IQNetAddress(myNodeAddress, 0);

			// Destination Address
			SvFrame.Header.Dest = new IQNetAddress(NodeAddr, 0);
			SvFrame.Header.Method = (ushort)METHOD.M_EVENTLOGSUBSCRIPTIONDATA;
			SvFrame.Header.Flags += flags;
			IQMessaging.ApplySessionNoToFrameHeader(SvFrame.Header);

			// Create the Message and apply the Payload
			EventLogData[] eList = new EventLogData[1] { new EventLogData() };
			eList[0].Category = 0x11;
			eList[0].Date = "test date";
			eList[0].EventID = 0x22;
			eList[0].Info = "test info";
			eList[0].Priority = 0x33;
			eList[0].SequenceNum = (uint)0x44;
			eList[0].Time = "test time";
			eList[0].EventData = new byte[2] { (byte)0x55, (byte)0x66 };

			M_IQDATA_EVENTLOGSUBSCRIPTIONDATA elog = new M_IQDATA_EVENTLOGSUBSCRIPTIONDATA();
			elog.Events = eList;
			elog.Twiddle();

			SvFrame.Payload = elog.ToByteArray();
			OutboundPut(SvFrame);
		}

		/// <summary>
		/// Broadcast disco without added flags; OutboundPut clears the guaranteed flag and appends
		/// the NIC info.
		/// </summary>
		public void SendDiscoQuery()
		{
			IQFRAME SvFrame = new IQFRAME();
			SvFrame.Header.Version = IQNET_CURRENT_VERSION;
			SvFrame.Header.Src = new IQNetAddress(myNodeAddress, 0);
			SvFrame.Header.Dest = new IQNetAddress((ushort)IQConstants.ADDR_BROADCAST, 0);
			SvFrame.Header.Method = (byte)METHOD.M_INFO;
			IQMessaging.ApplySessionNoToFrameHeader(SvFrame.Header);

			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = myNodeAddress;
			disco.KeepAlivePeriod = REQUESTED_KEEP_ALIVE_RATE;
			disco.Twiddle();
			SvFrame.Payload = disco.ToByteArray();
			OutboundPut(SvFrame);
		}

		public void RoutedNodeHandleIncomingMessage(string sender, IQFRAME frame)
		{
			// Callable from any thread. The lock guards the queue against the keep-alive thread,
			// which copies it and clears it in one step.
			lock (_routedNodeQ)
			{
				_routedNodeQ.Enqueue(new RoutedNodeQItem(sender, frame));
			}
		}

		/// <summary>
		/// Maintenance loop ticking every 100 ms until running is false. On each tick it sends
		/// failsafe discos, replays queued routed frames, checks every node and child for
		/// keep-alive and silence, sends keep-alives or drops unroutable nodes, removes dead nodes,
		/// refreshes router sessions, and finally purges _deadList. Any exception abandons the rest
		/// of that tick.
		/// </summary>
		private void keepAliveThread()
		{
			DateTime discoDisableFailsafeTime = DateTime.Now;
			DateTime discoDisableTime = DateTime.Now;

			//now send to all specified routes, we don't know where we are NAT'd
			SendUnicastUDPDiscos();

			// Unicast discos to the static routes go out once before the first tick, and again
			// every 60 seconds.
			while (running)
			{
				ArrayList removeNodeList = null;
				ArrayList SendKeepAliveList = null;

				removeNodeList = new ArrayList();
				SendKeepAliveList = new ArrayList();

				DateTime now = DateTime.Now;
				try
				{
					// The first failsafe broadcast comes 60 seconds after the thread starts,
					// because the timestamp begins at startup.
					if (now > discoDisableFailsafeTime.AddSeconds(60))
					{
						discoDisableFailsafeTime = now;
						SendDiscoFailsafe((ushort)IQConstants.ADDR_BROADCAST, 0);
						SendUnicastUDPDiscos();
					}

					// drain queue first, before checking for last received times, so that the
					// queued messages may have a chance at updating last received time if 
					// a Device has been long-time-coming since losing UDP packets.

					// drain message queues
					IQTCP.RoutedNodeQItem[] routedNodeQItemArray;
					// The queue is snapshotted and cleared under its lock, so frames can keep
					// arriving while the snapshot is handled.
					lock (_routedNodeQ)
					{
						routedNodeQItemArray = _routedNodeQ.ToArray();
						_routedNodeQ.Clear();
					}

					foreach (IQTCP.RoutedNodeQItem rnqi in routedNodeQItemArray)
					{
						HandleIncomingMessage(rnqi.SenderIPAddress, rnqi.Frame, null);
					}

					//go through nodes and see who is dead
					lock (_nodeList.PreventUpdateLock)
					{
						// Parents and their children are checked under the collections' update
						// locks, so the lists cannot change while they are iterated.
						foreach (IQNetNode node in _nodeList.DictionaryValueCollection)
						{
							CheckNodeAlive(removeNodeList, SendKeepAliveList, node, now);
							lock (node.Children.PreventUpdateLock)
							{
								foreach (IQNetNode n in node.Children.DictionaryValueCollection)
								{
									CheckNodeAlive(removeNodeList, SendKeepAliveList, n, now);
								}
							}
						}
					}

					// Nodes queued through FireConnectionInactive join this tick's removals.
					lock (_removeList)
					{
						removeNodeList.AddRange(_removeList.NodesByID((ushort)0));
						_removeList.Clear();
					}

					Router RoutingNetwork = Router.GlobalNetwork;

					//now send disco to all nodes specified in disco list
					if (!SEND_KEEP_ALIVE_DISABLED)
					{
						// A node that this protocol has no route to gets no keep-alive. It is
						// removed once 25 seconds have passed since it was last heard from.
						// Without a router, every due node is sent a disco.
						foreach (IQNetNode node in SendKeepAliveList)
						{
							try
							{
								if (RoutingNetwork != null && !RoutingNetwork.RouteExistsForProtocol(node.NodeAddr, this))
								{
									if (now > node.LastReceived.AddSeconds(25))
									{
										removeNodeList.Add(node);
										RenriRa.Log(node.NodeAddr, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, now,
											"KeepAlive", "Lost route to Device at " + node.DestIPAddr.ToString());
									}
								}
								else
								{
									SendDisco(node.NodeAddr, FLAGS.IQMSGFLAG_INFORMATION);
									if (KeepAliveSent != null)
									{
										KeepAliveSent(node.NodeAddr);
									}
								}
							}
							catch (Exception ex)
							{   // I want to know about this!
								RenriRa.Log(node.NodeAddr, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.MEDIUM, now, "SendDisco", ex.Message);
							}
						}
					}
					foreach (IQNetNode n in removeNodeList)
					{
						// The router session is dropped only when fewer than 2 routes to the node
						// remain, so a node still reachable through another protocol keeps its
						// session.
						if (RoutingNetwork != null && RoutingNetwork.GetNumRoutes(n.NodeAddr) < 2)
							RoutingNetwork.Sessions.RemoveSession(n.NodeAddr);

						if (ConnectionInactive != null)
						{
							try
							{
								ConnectionInactive(this, n.NodeAddr);
							}
							catch (Exception ex)
							{
								RenriRa.Log(n.NodeAddr, logType.WARNING, logCategory.NETWORK_EVENT, logPriority.WARNING, now, "KeepAlive", "ConnectionInactive() threw: " + ex.Message);
							}
						}
						// RemoveNode with a null MAC closes the sockets of every entry under that
						// address.
						n.ClearOutMessageQueue();
						RemoveNode(n.NodeAddr, null);
					}

					//help out session disco sending for multi-IQTCP
					if (RoutingNetwork != null)
					{
						// For sessions whose stored disco belongs to this instance, the last-sent
						// time is stamped and the stored disco is replayed through
						// HandleIncomingMessage. The replay also refreshes LastReceived for that
						// source address. A route count of -1 means every link is dead, and
						// ConnectionInactive is raised instead.
						List<ushort> sendDiscos = RoutingNetwork.Sessions.GetKeepaliveList(this);
						foreach (ushort destNode in sendDiscos)
						{
							IQFRAME discoToSend = null;
							INetInfo discoNetInfo = null;
							Protocol protop = null;
							if (RoutingNetwork.Sessions.GetDiscoInfo(destNode, ref discoToSend, ref discoNetInfo, ref protop))
							{
								//session does exist that is using this interface, update timestamp
								if (protop == (Protocol)this)
								{
									RoutingNetwork.Sessions.SetLastDiscoSent(destNode, now, -1);
									if (RoutingNetwork.Sessions.GetNumberRoutesForSession(destNode) != -1)
									{
										HandleIncomingMessage("", discoToSend, null);
									}
									else  //session exists but links are all dead, fire event
									{
										if (ConnectionInactive != null)
										{
											try
											{
												ConnectionInactive(this, destNode);
											}
											catch (Exception ex)
											{
												RenriRa.Log(destNode, logType.WARNING, logCategory.NETWORK_EVENT, logPriority.WARNING, now, "KeepAlive", "ConnectionInactive() threw: " + ex.Message);
											}
										}
									}
								}
							}
						}
					}

					//check removes from proper _nodeList list
					// moved down here to allow GOODBYEs to be transmitted before settling node dispose
					lock (_nodeList)
					{
						// The lock order is _nodeList then _deadList. Each dead node leaves the
						// top-level list and every parent's Children.
						lock (_deadList)
						{
							foreach (IQNetNode node in _deadList.NodesByID((ushort)0))
							{
								//remove only that parent OR child from list
								_nodeList.RemoveAll(node);
								IQNetNode[] nList = _nodeList.NodesByID((ushort)0);
								foreach (IQNetNode n in nList)
								{
									n.Children.RemoveAll(node);
								}
							}
							_deadList.Clear();
						}
					}
				}
				catch { }
				// The 100 ms sleep sets the tick length, and with it the resolution of every
				// timeout in this loop.
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Drains the node's outgoing queue on every tick, then schedules a keep-alive once
		/// keepAliveRate has passed since LastSent. For example, at rate 10000 with LastSent
		/// 12:00:00.000, the keep-alive is due from 12:00:10.000. Silence longer than 25 seconds
		/// schedules removal unless DeviceNoOffline is set; one node can land in both lists.
		/// </summary>
		private void CheckNodeAlive(ArrayList removeNodeList, ArrayList SendKeepAliveList, IQNetNode node, DateTime now)
		{
			node.DrainQueue();
			if (now >= node.LastSent.AddMilliseconds(node.keepAliveRate))
			{
				SendKeepAliveList.Add(node);
			}
			if ((now - node.LastReceived > new TimeSpan(0, 0, 25)) && DeviceNoOffline != true)
			{
				removeNodeList.Add(node);
				RenriRa.Log(node.NodeAddr, logType.ERROR, logCategory.GENERAL, logPriority.IMMEDIATE, DateTime.Now,
					"KeepAlive", "Lost connection to Device at " + node.DestIPAddr.ToString());
			}
		}

		/// <summary>
		/// Forgets the address in NodeIdIpAddresses. With a nonzero MAC it closes only the node
		/// keyed by address and MAC; with a null or all-zero MAC, or no keyed match, it closes
		/// every node under the address. The sockets are closed asynchronously.
		/// </summary>
		public void RemoveNode(ushort AnAddr, byte[] macAddr)
		{
			NodeIdIpAddresses.Remove(AnAddr);

			lock (_nodeList)
			{
				IQNetNode node = null;
				if (!IsMacAddrNullOrEmpty(macAddr))
				{
					node = _nodeList.NodeByKey(new IQNetNodeKey(AnAddr, macAddr));
					if (node != null)
					{
						node.AsyncCloseSocket();
					}
				}
				if (node == null)
				{
					IQNetNode[] nodes = _nodeList.NodesByID(AnAddr);

					foreach (IQNetNode n in nodes)
					{
						n.AsyncCloseSocket();
					}
				}
			}
		}

		private bool IsMacAddrNullOrEmpty(byte[] macAddr)
		{
			if (macAddr == null)
			{
				return true;
			}

			for (int i = 0; i < macAddr.Length; i++)
			{
				if (macAddr[i] != (byte)0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Deferred removal: the node leaves _nodeList and every Children collection only at the
		/// end of a keep-alive tick.
		/// </summary>
		public void RemoveNode(IQNetNode node)
		{
			lock (_deadList)
			{
				_deadList.Add(node);
			}
		}

		/// <summary>
		/// Accept loop for NIC instances without the listener. It polls Pending every 5 ms and
		/// reads each new connection's first message on this thread; continue skips the sleep, so
		/// queued connections are accepted back to back. If the port cannot be bound, the failure
		/// is only traced and the thread ends.
		/// </summary>
		public void tcpServerThread()
		{
			// a TCP server thread schematic looks like:
			//	* TCPGetOneMessage get one message in a thread then disconnect
			//	* TCPStream is a collection of Thread-safe Qs and a Socket object

			RenriRa.Trace(4, "tcpServerThread", "Started");
			try
			{
				TcpListener tcpS = new TcpListener(LocalIPAddr, serverPort);
				// the port is free to listen on while its last connections wait out TIME_WAIT (as on Windows)
				tcpS.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				tcpS.Start();

				while (running == true)
				{
					try
					{
						if (tcpS.Pending() == true)
						{
							Socket tcpSock = tcpS.AcceptSocket();
							IPEndPoint ep = (IPEndPoint)tcpSock.RemoteEndPoint;
							PhyAddress phyAddy = new PhyAddress(ep);
							TCPStream tcpStream = new TCPStream(phyAddy, tcpSock);
							TCPGetOneMessage tcpGetOneMsg = new TCPGetOneMessage(this, tcpStream);
							// Runs synchronously, so each accepted connection holds up the next
							// accept for as long as its first-message reads take.
							tcpGetOneMsg.NodeGetFirstMessageThread();
							continue;
						}
					}
					catch (Exception err)
					{
						RenriRa.Trace(1, err,
							"tcpServerThread unable to accept client connection.");
					}
					Thread.Sleep(5);
				}

				tcpS.Stop();
			}
			catch (Exception err)
			{
				RenriRa.Trace(1, err, "Unable to listen on IQNet port");
			}
			RenriRa.Trace(4, "tcpServerThread", "Stopped");
		}

		/// <summary>
		/// Returns null when no node is registered under the address; otherwise it returns the data
		/// GetNetworkInfo builds for the first node.
		/// </summary>
		public override INetInfo GetNetInfo(ushort nodeAddr)
		{
			lock (_nodeList)
			{
				IQNetNode[] nodes = _nodeList.NodesByID(nodeAddr);
				foreach (IQNetNode node in nodes)
				{
					byte[] serial = null;
					bool connect = false;
					TCPIPNetworkInfo AniNetInfo = null;

					GetNetworkInfo(nodeAddr, ref serial, ref connect, ref AniNetInfo);
					return AniNetInfo;
				}
			}
			return null;
		}

		/// <summary>
		/// Queues the node and its direct children. The keep-alive thread raises ConnectionInactive
		/// and closes their sockets on its next tick.
		/// </summary>
		public void FireConnectionInactive(IQNetNode node)
		{
			lock (_removeList)
			{
				_removeList.Add(node);
				foreach (IQNetNode n in node.Children.NodesByID((ushort)0))
				{
					_removeList.Add(n);
				}
			}
		}

		public override NETWORK_ID GetNetworkType()
		{
			return NETWORK_ID.TCPIP;
		}

		/// <summary>
		/// Broadcast (65535) reports 0xffff. A known node reports the maxMessageSize from its
		/// disco. Any other address falls back to 1024.
		/// </summary>
		public override uint GetMaxPayload(ushort nodeAddress)
		{
			if (nodeAddress == (ushort)65535)
			{
				return 0xffff;
			}
			lock (_nodeList)
			{
				foreach (IQNetNode node in _nodeList.NodesByID(nodeAddress))
				{
					if (node.NodeAddr == nodeAddress)
					{
						return node.maxMessageSize;
					}
				}
			}
			return 1024;
		}

		/// <summary>
		/// Returns the GUID block for the first node under the address, or null.
		/// </summary>
		public override GUID_BLOCK_TYPE GetGuidForNode(ushort nodeAddress)
		{
			lock (_nodeList)
			{
				IQNetNode[] nodes = _nodeList.NodesByID(nodeAddress);
				foreach (IQNetNode node in nodes)
				{
					GUID_BLOCK_TYPE g = new GUID_BLOCK_TYPE();
					g.Guid = node.SerialNr;
					return g;
				}
			}
			return null;
		}

		public override void SetDeviceNoOffline(bool enabled)
		{
			this.DeviceNoOffline = enabled;
		}

		/// <summary>
		/// Shows or hides the statistics window of only the first shared client, returning its
		/// status, or S_FAIL when no client exists.
		/// </summary>
		public static int ShowHiQnetListener(bool show)
		{
			lock (_hqlClientByNode)
			{
				foreach (HQLClient hql in _hqlClientByNode.Values)
				{
					return hql.ShowStatisticsWindow(show);
				}
			}
			return S_FAIL;
		}

		/// <summary>
		/// Affects every instance: afterwards no disco counts as proxy-routed and no proxy subnet
		/// is reachable, until a proxy constructor adds a host again.
		/// </summary>
		internal static void ClearProxyHostList()
		{
			lock (proxyHostList)
			{
				proxyHostList.Clear();
			}
		}

		private static void RemoveProxyHostListEntry(IQTCP proxy)
		{
			lock (proxyHostList)
			{
				// ArrayList.Remove drops only the first equal string, so two proxy instances on
				// one host leave one entry behind.
				proxyHostList.Remove(((IQTCP)proxy).ProxyHost);
			}
		}

		/// <summary>
		/// proxyHostList holds the host strings of proxy instances. _hqlClientByNode maps node
		/// addresses to shared listener clients. ExtentSet lists running instances. Each is locked
		/// on its own whenever it is used.
		/// </summary>
		private static ArrayList proxyHostList = new ArrayList();
		private static Dictionary<ushort, HQLClient> _hqlClientByNode = new Dictionary<ushort, HQLClient>();
		private static ArrayList ExtentSet = new ArrayList();

		// reads the first message of a freshly accepted TCP connection;
		// only a disco keeps the connection open
		internal class TCPGetOneMessage
		{
			private TCPStream _stream;
			private IQTCP _caller;

			public TCPGetOneMessage(IQTCP caller, TCPStream stream)
			{
				_caller = caller;
				_stream = stream;
			}

			/// <summary>
			/// Reads one frame from the accepted stream with 2000 ms timeouts per read, using the
			/// same header steps as udpThread.
			/// </summary>
			public void NodeGetFirstMessageThread()
			{
				RenriRa.Trace(3, "NodeGetFirstMessageThread", "Started");
				IQFRAME frame = new IQFRAME();
				PhyAddress Addr = null;
				try
				{
					byte[] headerbytes = _stream.Receive(out Addr, 2, 2000);
					if (headerbytes[0] != IQTCP.IQNET_CURRENT_VERSION)
					{
						if (headerbytes[0] == 1)
						{
							// A version byte of 1 ends the connection here, unlike udpThread,
							// which flushes and continues on UDP.
							throw new NetworkException(NetworkException.CODES.NETWORK_API_INVALID_SOURCE);
						}
						throw new Exception("NodeGetFirstMessageThread(" +
							Thread.CurrentThread.ManagedThreadId +
							") from " + Addr.Address.ToString() + " bad version(" +
							headerbytes[0] + ")");
					}
					if (headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD <= 0)
					{
						throw new Exception("NodeGetFirstMessageThread(" +
							Thread.CurrentThread.ManagedThreadId +
							") from " + Addr.Address.ToString() + " bad header len(" +
							(headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD) + ")");
					}
					byte[] headerbytesrest = _stream.Receive(out Addr,
						headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD, 2000);
					byte[] header = new byte[headerbytesrest.Length + IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD];
					header[0] = headerbytes[0];
					header[1] = headerbytes[1];

					Buffer.BlockCopy(headerbytesrest, 0, header, IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD, headerbytesrest.Length);

					if (!IQNetHeader.IsHeaderParseable(header))
					{
						IQMessaging.SendErrorMessageHeaderBad(header, Addr, null);
						throw new Exception("NodeGetFirstMessageThread(" +
							Thread.CurrentThread.ManagedThreadId +
							") from " + Addr.Address.ToString() + " bad header len(" +
							(headerbytes[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD) + ")");
					}
					frame.Header = new IQNetHeader(headerbytes[0], headerbytes[1], headerbytesrest);

					// Receive the payload
					uint payloadSize = (uint)(frame.Header.TotalPacketLength - frame.Header.HeaderLen);
					// Payloads above MAX_MESSAGE_SIZE are refused before any payload bytes are
					// read.
					if (payloadSize > IQTCP.MAX_MESSAGE_SIZE)
					{
						throw new Exception("NodeGetFirstMessageThread(" +
							Thread.CurrentThread.ManagedThreadId +
							") from " + Addr.Address.ToString() + " bad payload len(" +
							payloadSize + ")");
					}
					if (payloadSize > 0)
					{
						frame.Payload = _stream.Receive(out Addr, (int)payloadSize, 2000);
					}

					// For an M_INFO, HandleIncomingMessage either adopts the stream's socket for a
					// new node or closes the stream for an already known one.
					if (frame.Header.Method != (byte)METHOD.M_INFO)
					{
						_stream.Close();
					}
					else
					{
						_caller.HandleIncomingMessage(Addr.Address, frame, _stream);
					}
				}
				catch (Exception err)
				{
					// Any failure while reading or handling the first message closes the stream
					// and drops the reference.
					RenriRa.Log(err, "IQTCP NodeGetFirstMessageThread failed on payload");
					RenriRa.Trace(3, "Close", "NodeGetFirstMessageThread: " + _stream.GetHashCode());
					_stream.Close();
					_stream = null;
					return;
				}
				RenriRa.Trace(3, "NodeGetFirstMessageThread", "Stopped");
			}
		}
	}
}
