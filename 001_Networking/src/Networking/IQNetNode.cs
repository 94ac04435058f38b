/*
 * Manages one TCP connection to a remote node. It opens a socket or adopts one that is already
 * connected, collects received bytes and cuts them into frames that it posts to the owning IQTCP
 * object, and sends frames through an outgoing queue. Received bytes build up in recvBuffer until
 * parseBufferIntoFrameAndPost can take a whole frame off the front, and each completed receive
 * posts the next one. Only one BeginSend runs at a time: AsyncSendFrame and DrainQueue start
 * sends, and OnSendCompleted either finishes a partial send or loads the next queued frame. Nodes
 * found behind this connection in discovery responses become children, and their sends go through
 * this node's socket. Connection and send state are guarded by myStreamLock, and the queue has its
 * own lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Diagnostics;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// Represents the current state of a connection.
	/// </summary>
	public class IQNetNode
	{
		#region - Private Data Members -

		/// <summary>
		/// Byte offsets of the high and low halves of the big-endian method field in a frame
		/// header. AsyncSendFrame, AddOutMessageToBack and the parse logging read the method from
		/// these two bytes.
		/// </summary>
		const int HDR_MSB = 18; // IQNetHeader.MethodMsb
		const int HDR_LSB = 19; // IQNetHeader.MethodLsb
		/// <summary>
		/// Largest single receive, used once a partial frame is already buffered. The first receive
		/// into an empty recvBuffer asks only for a default header's length.
		/// </summary>
		const int recvBufferSize = 8192;

		private System.Net.IPAddress _srcIPAddr = IPAddress.None;
		private System.Net.IPAddress _destIPAddr = IPAddress.None;
		private System.Net.IPAddress _subnetMask = IPAddress.None;
		private System.Net.IPAddress _gateway =IPAddress.None;

		/// <summary>
		/// Guarded by myStreamLock, both directly and through Connected. It becomes true after a
		/// successful connect or an accepted socket, and only OnCloseCompleted clears it.
		/// </summary>
		private bool connected;
		private int _failedConnectAttempts = 0;
		private System.DateTime _lastFailedConnectAttempt = DateTime.MinValue;
		private bool _useDHCP = false;
		private byte[] _macAddr = new byte[6];
		private byte[] _serialNr = new byte[16];
		private byte _cost = 0; 
		private ushort _nodeAddr = 0;
		private System.DateTime _lastSent = DateTime.Now;
		private System.DateTime _lastReceived = DateTime.Now;
		private System.DateTime _lastReconnectAttempt = DateTime.MinValue;
		/// <summary>
		/// Set from the caller argument in both constructors. Every inactive report, node removal
		/// and posted frame goes to this object, so it must not be null once I/O starts.
		/// </summary>
		private IQTCP _protocol = null;
		private uint _maxMessageSize = 1024;
		/// <summary>
		/// Once set, isNodeOrNetworkStopping becomes true, so pending receive and send callbacks
		/// return quietly instead of reporting errors on a socket that is being shut down.
		/// </summary>
		private bool _isClosing = false;
		private bool _seenGoodbye = false;
		private IQNetNodeCollection _children = new IQNetNodeCollection();
		private int _keepAliveRate;

		private ushort dstIPPort;
		private ushort srcIPPort;
		private int _connectionTimeout;

		/// <summary>
		/// Guards the socket, the connection flags and the send state. It is public so that outside
		/// code can hold it across several calls. Monitor locks are reentrant, so methods here that
		/// already hold it can still use the locking properties.
		/// </summary>
		public object myStreamLock = new object();
		/// <summary>
		/// Every BeginReceive lands here, and OnReceiveCompleted copies the bytes out into
		/// recvBuffer before posting the next receive.
		/// </summary>
		private byte[] tempRecvBuffer = new byte[recvBufferSize];
		/// <summary>
		/// Number of bytes of sendBuffer already accepted by the socket. It is -1 when nothing is
		/// being sent and 0 when a new frame has just been loaded.
		/// </summary>
		private int sentBytes = -1;
		/// <summary>
		/// True only while DrainQueue is calling AsyncSendFrame. This makes AsyncSendFrame send the
		/// frame just taken from the queue directly, rather than queuing it again or swapping it
		/// for the queue head.
		/// </summary>
		private bool _drainingQueue = false;

		/// <summary>
		/// FIFO of whole frames waiting to be sent. It is locked on itself rather than on
		/// myStreamLock, so the send path takes myStreamLock first and then this lock.
		/// </summary>
		private ArrayList outMessageQueue = new ArrayList();

		/// <summary>
		/// Set only for children created from discovery responses. A node with a parent hands every
		/// frame to the parent's AsyncSendFrame.
		/// </summary>
		private IQNetNode _parent = null;

		private Socket socket;

		/// <summary>
		/// isAsyncSendOutstanding stays true from the moment a frame is loaded into sendBuffer
		/// until that frame is fully sent and the queue is empty, and new frames are queued while
		/// it is set. recvBuffer holds received bytes not yet parsed into frames, and is null when
		/// none are left.
		/// </summary>
		private bool isAsyncSendOutstanding = false;
		private byte[] recvBuffer = null;
		private byte[] sendBuffer = null;

		#endregion
		#region - Public data members -

		public uint maxMessageSize
		{
			get { return _maxMessageSize; }
			set { _maxMessageSize = value; }
		}

		public int keepAliveRate
		{
			get { return _keepAliveRate; }
			set { _keepAliveRate = value; }
		}
		
		public bool isClosing
		{
			get { return _isClosing; }
			set { _isClosing = value; }
		}

		internal IQTCP protocol
		{
			get { return _protocol; }
			set { _protocol = value; }
		}

		internal DateTime LastReconnectAttempt
		{
			get { return _lastReconnectAttempt; }
			set { _lastReconnectAttempt = value; }
		}

		internal System.DateTime LastReceived
		{
			get { return _lastReceived; }
			set { _lastReceived = value; }
		}

		internal System.DateTime LastSent
		{
			get { return _lastSent; }
			set { _lastSent = value; }
		}

		public System.Net.IPAddress SrcIPAddr
		{
			get { return _srcIPAddr; }
			set { _srcIPAddr = value; }
		}

		public System.Net.IPAddress DestIPAddr
		{
			get { return _destIPAddr; }
			set { _destIPAddr = value; }
		}

        public System.Net.IPAddress SubnetMask
        {
            get { return _subnetMask; }
            set { _subnetMask = value; }
        }

        public System.Net.IPAddress Gateway
        {
            get { return _gateway; }
            set { _gateway = value; }
        }
 
        public int failedConnectAttempts
        {
            get { return _failedConnectAttempts; }
            set { _failedConnectAttempts = value; }
        }

        public System.DateTime lastFailedConnectAttempt
        {
            get { return _lastFailedConnectAttempt; }
            set { _lastFailedConnectAttempt = value; }
        }

        public bool UseDHCP
        {
            get { return _useDHCP; }
            set { _useDHCP = value; }
        }

        public byte[] MacAddr
        {
            get { return _macAddr; }
            set { _macAddr = value; }
        }

        public byte[] SerialNr
        {
            get { return _serialNr; }
            set { _serialNr = value; }
        }

		/// <summary>
		/// Gets or sets the node address for this connection.
		/// </summary>
		public ushort NodeAddr
		{
			get	{ return _nodeAddr; }
			set	{ _nodeAddr = value; }
		}

		/// <summary>
		/// Gets the parent node for this connection.
		/// </summary>
		public IQNetNode Parent
		{
			get { return _parent; }
			internal set { _parent = value; }
		}

		/// <summary>
		/// Gets a list of child nodes for a VNA connection.
		/// </summary>
		public IQNetNodeCollection Children
		{
			get {return _children; }
			set { _children = value; }
		}

		/// <summary>
		/// Gets the connectivity state of this connection.
		/// </summary>
		public bool Connected
		{
			// Reads and writes go through myStreamLock, so callback threads see a consistent
			// value.
			get	{ bool temp; lock(myStreamLock) { temp = this.connected; } return temp; }
			set { lock(myStreamLock) { this.connected = value; } }
		}

		public bool isNodeOrNetworkStopping
		{
			get
			{
				bool temp;
				lock(myStreamLock)
				{
					// Any one of three conditions counts as stopping: the network is inactive, a
					// close has begun, or a goodbye was seen. Every I/O entry point and callback
					// checks this before touching the socket.
					temp = !protocol.IsNetworkActive || isClosing || _seenGoodbye;
				}
				return temp;
			}
		}

		public bool isProxyChild
		{
			get
			{
				bool temp;
				lock(myStreamLock)
				{
					// True when the protocol runs in proxy mode and this node's address equals the
					// proxy node address. Such a node starts no receive of its own, and
					// AsyncCloseSocket and SyncCloseSocket do not shut it down.
					temp = protocol.isProxyConnection && NodeAddr == protocol.ProxyNodeAddr;
				}
				return temp;
			}
		}

		public bool SeenGoodbye
		{
			// Write-only. Setting it makes the node count as stopping from then on.
			set { lock(myStreamLock) { _seenGoodbye = value; } }
		}


		public byte Cost
		{
			// Set only by the constructors; discovered children take it from the discovery
			// payload.
			get { return _cost; }
		}

		#endregion
		#region - Public Methods -

		// Called by IQTCP constructor and connect worker thread
		public IQNetNode(ushort nodeAddr, System.Net.IPAddress src, System.Net.IPAddress dest, object caller, int connectionTimeout, byte cost)
		{
			// Sets up an outgoing connection that is not open yet. Both ports default to the
			// listen port, connected stays false, and AsyncOpenSocket must be called to connect.
			NodeAddr = nodeAddr;
			_connectionTimeout = connectionTimeout;
			SrcIPAddr = src;
			DestIPAddr = dest;
			protocol = (IQTCP) caller;
			connected = false;
			dstIPPort = HiQnetPorts.HIQNET_LISTEN_TCP;
			srcIPPort = HiQnetPorts.HIQNET_LISTEN_TCP;
			_cost = cost;
		}

		// Called by IQTCP constructor when we accept a new connection
		public IQNetNode(ushort nodeAddr, System.Net.IPAddress src, System.Net.IPAddress dest, object caller, Socket s, int connectionTimeout, byte cost)
		{
			// Adopts a socket that is already connected. The ports come from the socket's
			// endpoints, the node is marked connected, and receiving and sending begin before the
			// constructor returns.
			NodeAddr = nodeAddr;
			_connectionTimeout = connectionTimeout;
			SrcIPAddr = src;
			DestIPAddr = dest;
			protocol = (IQTCP) caller;

			IPEndPoint remote = (IPEndPoint)s.RemoteEndPoint;
			IPEndPoint local  = (IPEndPoint)s.LocalEndPoint;
			dstIPPort = (ushort)remote.Port;
			srcIPPort = (ushort)local.Port;

			PhyAddress remAddr = new PhyAddress(dest, dstIPPort);
			PhyAddress locAddr = new PhyAddress(src, srcIPPort);

            _cost = cost;
			socket = s;
			connected = true;
			StartSendingAndReceiving();
		}

        // Must lock myStreamLock when calling this method.
		public IAsyncResult AsyncOpenSocket()
		{
            // Connects to DestIPAddr on dstIPPort, which the first constructor sets to the listen
            // port.
            IPEndPoint osIPEndPoint =  new IPEndPoint(DestIPAddr ,dstIPPort);
			return AsyncOpenSocket(osIPEndPoint);
		}

        // Must lock myStreamLock when calling this method.
		public IAsyncResult AsyncOpenSocket(IPEndPoint ipRemote)
		{
			IAsyncResult iar =null;
			lock (myStreamLock)
			{
				// Refuses a second connect while a socket exists or the node is marked connected,
				// logging and returning null.
				if (socket != null ||  Connected)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "AsyncOpenSocket", "socket already created, DestIPAddr=" + DestIPAddr.ToString());
					return null;
				}

				if( isNodeOrNetworkStopping )
					return null;

				try
				{
					socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					socket.Blocking = true;

					// Binding to SrcIPAddr with port 0 selects the local interface and leaves the
					// local port to the OS.
					IPEndPoint srcEndP = new IPEndPoint(SrcIPAddr, 0);
					socket.Bind(srcEndP);

					// The connect result arrives on OnOpenCompleted on a pool thread. The returned
					// IAsyncResult only lets the caller wait for that callback.
					iar = socket.BeginConnect(ipRemote, new AsyncCallback(OnOpenCompleted), null);
				}
				catch (System.Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "AsyncOpenSocket", "BeginConnect(DestIPAddr=" + DestIPAddr.ToString() + ") Exception=" + e.Message);
					// Dropping the failed socket lets a later call pass the socket check above and
					// try again. This call returns null.
					if (socket != null)
					{
						socket.Close();
						socket = null;
					}
				}
				return iar;
			}
		}

		//Called by IQTCP close nodeconnections
		public IAsyncResult AsyncCloseSocket()
		{
			IAsyncResult iar = null;

			lock(myStreamLock)
			{
				// If there is no open socket, or this node is a proxy child, there is nothing to
				// shut down here, so the node is only removed from the protocol.
				if( socket == null || !connected || isProxyChild)
				{
					protocol.RemoveNode(this);
					return null;
				}
			}

			lock (myStreamLock)
			{
				// Only the first close goes on to shut the socket down. Any later call just
				// removes the node and returns null.
				if (isClosing)
				{
					protocol.RemoveNode(this);
					return null;
				}

				isClosing = true;

				try
				{
					// Shuts down both directions before BeginDisconnect. A disposed socket is
					// ignored here, and any other error is logged but does not stop the
					// disconnect.
					socket.Shutdown(SocketShutdown.Both);
				}
				catch (ObjectDisposedException)
				{
				}
				catch (Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "AsyncCloseSocket", "socket.Shutdown() threw exception, DestIPAddr=" + DestIPAddr.ToString() + " exception=" + e.Message);
				}
				try
				{
					// OnCloseCompleted finishes the disconnect, clears socket and connected, and
					// removes the node. If BeginDisconnect throws, the node is removed here
					// instead and null is returned.
					iar = socket.BeginDisconnect(false, new AsyncCallback(this.OnCloseCompleted), null);
				}
				catch (ObjectDisposedException)
				{
					protocol.RemoveNode(this);
				}
				catch (System.Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "AsyncCloseSocket", "socket.BeginDisconnect() threw exception, DestIPAddr=" + DestIPAddr.ToString() + " exception=" + e.Message);
					protocol.RemoveNode(this);
				}

				return iar;
			}
		}

		/// <summary>
		/// Closes the socket on the calling thread. Unlike AsyncCloseSocket, it neither removes the
		/// node from the protocol nor clears socket and connected. It only sets isClosing, which
		/// makes callbacks stop.
		/// </summary>
		public void SyncCloseSocket()
		{
			lock (myStreamLock)
			{
				if( socket == null || !connected || isProxyChild)
				{
					return;
				}
			}

            bool localIsClosing = false;
            lock (myStreamLock)
            {
                // Reading and setting isClosing under one lock means only one caller goes on to
                // shut the socket down.
                localIsClosing = isClosing;
                isClosing = true;
            }

            if (localIsClosing)
            {
					return;
            }

			lock (myStreamLock)
			{
				try
				{
					socket.Shutdown(SocketShutdown.Both);
				}
				catch (Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "CloseSocketWait", "socket.Shutdown() threw exception, DestIPAddr=" + DestIPAddr.ToString() + " exception=" + e.Message);
				}

				try
				{
					socket.Close();
				}
				catch (Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "CloseSocketWait", "socket.Close() threw exception, DestIPAddr=" + DestIPAddr.ToString() + " exception=" + e.Message);
				}
			}
		}

		// Called by ConnectWorker and ParseBufferIntoFrameAndPost
		public IAsyncResult AsyncReceiveFrame()
		{
			SocketError se = SocketError.Success;
			IAsyncResult iar = null;

			if( isNodeOrNetworkStopping || !Connected )
				return null;

			try
			{
				lock (myStreamLock)
				{
					// Ask for just a default header's length while recvBuffer is empty, otherwise
					// up to recvBufferSize bytes. Either way the bytes land in tempRecvBuffer.
					iar = socket.BeginReceive(tempRecvBuffer, 0, (recvBuffer == null) ? IQNetHeader.HEADER_LEN_DEFAULT : recvBufferSize,
						System.Net.Sockets.SocketFlags.None, out se,
						new AsyncCallback(OnReceiveCompleted), null);
				}
			}
			catch (System.Exception e)
			{
				TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
					TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
					DateTime.Now, "AsyncReceiveFrame", "BeginReceive(DestIPAddr=" + DestIPAddr.ToString() + ") threw " + e.Message);
			}

			if( se != SocketError.Success )
			{
				TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
					TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
					DateTime.Now, "AsyncReceiveFrame", "BeginReceive(DestIPAddr=" + DestIPAddr.ToString() + ") socketerror=" + se);
			}

			// A thrown exception (iar stays null) and a SocketError both end the connection: the
			// router session for this node address is dropped and the protocol is told the node is
			// inactive. A node that is stopping or not connected only returns null, without any
			// report.
			if( iar == null || se != SocketError.Success )
			{
                {
                    Router router = Router.GlobalNetwork;
                    if (router != null)
                    {
                        router.Sessions.RemoveSession(this.NodeAddr);
                    }
                }
				protocol.FireConnectionInactive(this);
			}

			return iar;
		}

		// Called by IQTCP AsyncSendMessage and DrainQueue and sendPartialFrame
		public IAsyncResult AsyncSendFrame(byte[] msg)
		{
			lock (myStreamLock)
			{
				if( isNodeOrNetworkStopping )
					return null;

				// Rebuilds the 16-bit method from the two header bytes; for example, bytes 0x01
				// and 0x23 give 0x0123.
				METHODS msMethod = (METHODS)(ushort)((msg[HDR_MSB]<<8) | msg[HDR_LSB]);
				if( msMethod == METHODS.IQMSG_GOODBYE )
				{
					// For a goodbye, reads the 16-bit big-endian fields at offsets 6 and 12. If
					// either equals this node's address, the node is marked as having seen goodbye
					// and reported inactive, and the goodbye itself is still sent or queued below.
					ushort msgdestid = (ushort)((msg[6 ]<<8)|msg[7 ]);
					ushort msgsrcid  = (ushort)((msg[12]<<8)|msg[13]);

					if( msgdestid == NodeAddr || msgsrcid == NodeAddr )
					{
						SeenGoodbye = true;
						protocol.FireConnectionInactive(this);
					}
				}

				// A child sends through its parent's socket, queue and lock. The stopping and
				// goodbye checks above have already been applied to the child.
				if( Parent != null )
				{
					return Parent.AsyncSendFrame(msg);
				}

				// The frame is queued while a send is in flight or the node is not connected. A
				// MULTISVSET frame is always queued unless DrainQueue is sending it, so
				// AddOutMessageToBack can merge it with a matching frame already waiting.
				if( isAsyncSendOutstanding || !Connected ||
					( msMethod == METHODS.IQMSG_MULTISVSET && !_drainingQueue ))
				{
					AddOutMessageToBack(msg);
					return null;
				}

				if (sendBuffer != null)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "AsyncSendFrame", "DestIPAddr=" + DestIPAddr.ToString() + " isAsyncOutstanding=false but there is a partialSendBuffer.");
				}
				
				// Keeps FIFO order: if older frames are waiting, the new one goes to the back and
				// the oldest is sent instead.
				if( !_drainingQueue && MessageAvailable )
				{
					AddOutMessageToBack(msg);
					msg = GetNextOutMessage();
				}

				// Send state is set before SendFrame, so OnSendCompleted finds the frame and its
				// offset in place even if it runs at once.
				sendBuffer = msg;
				sentBytes = 0;
				isAsyncSendOutstanding = true;

				return SendFrame();
			}
		}

		/// <summary>
		/// Starts sending the oldest queued frame if no send is in flight. OnSendCompleted then
		/// sends the frames behind it one at a time.
		/// </summary>
		public void DrainQueue()
		{
			lock (myStreamLock)
			{
				if( isNodeOrNetworkStopping )
					return;

				if( isAsyncSendOutstanding || !Connected )
				{
					return;
				}

				byte[] msg = GetNextOutMessage();
				if( msg != null )
				{
					_drainingQueue = true;
					AsyncSendFrame(msg);
					_drainingQueue = false;
				}
			}
		}

		#endregion
		#region - Private Methods -

		// Called by a TP pool thread
		// callback from BeginConnect
		private void OnOpenCompleted(IAsyncResult iar)
		{
			try
			{
				lock (myStreamLock)
				{
					// EndConnect is called under the lock so that it sees the same socket that
					// AsyncOpenSocket created.
					socket.EndConnect(iar);
				}
            }
            catch (SocketException se)
            {
                // Error 10060 is reported with a longer explanation for the connect timeout. Any
                // other SocketException gets a shorter log line.
                if (se.NativeErrorCode == 10060)
                {
                    TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
                        TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
                        DateTime.Now, "OnOpenCompleted", "Connection attempt timed-out for " + DestIPAddr.ToString() +
                        "\r\nSockets error code 10060 WSAETIMEDOUT." +
                        "\r\nMay be conflicting IP addresses, use " + TeltaNexStrings.NETWORK_SETTINGS_DEVICES +
                        ".\r\nMay also be stale network information, reboot your router and PC." +
                        "\r\nMay also be any number of network configuration issues," +
                        "\r\ncontact your system administrator.\r\n" + se.Message);
                }
                else
                {
                    TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
                        TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
                        DateTime.Now, "OnOpenCompleted", "EndConnect(DestIPAddr=" +
                        DestIPAddr.ToString() + ") threw socketexception:\r\n" + se.Message);
                }

                {
                    // After a SocketException, the router session for this node address is dropped
                    // and the node is reported inactive. Other exceptions only log and report the
                    // node inactive.
                    Router router = Router.GlobalNetwork;
                    if (router != null)
                    {
                        router.Sessions.RemoveSession(this.NodeAddr);
                    }
                }
                protocol.FireConnectionInactive(this);
                return;
            }
			catch (System.Exception e)
			{
                TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
                    TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
                    DateTime.Now, "OnOpenCompleted", "EndConnect(DestIPAddr=" +
                    DestIPAddr.ToString() + ") threw exception:\r\n" + e.Message);
				protocol.FireConnectionInactive(this);
				return;
			}

			lock(myStreamLock)
			{
				// Once connected, I/O starts. That includes sending any frames that AsyncSendFrame
				// queued while the node was not connected.
				Connected = true;
				StartSendingAndReceiving();
			}
		}

		// Called by a TP pool thread
		// callback from BeginReceive
		private void OnReceiveCompleted(IAsyncResult iar)
		{
			try
			{
				SocketError se = SocketError.Success;
				int bytes = 0;

				try
				{
					lock (myStreamLock)
					{
						// The socket may have been closed, or the node or network stopped, while
						// the receive was pending. In that case nothing more is done.
						if( socket == null || !connected || isNodeOrNetworkStopping )
						{
							return;
						}

						// If EndReceive throws, se stays Success and bytes stays 0, so the
						// zero-byte branch below reports the node inactive.
						bytes = socket.EndReceive(iar, out se);
					}
				}
				catch (System.Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "OnReceiveCompleted", "EndReceive(DestIPAddr=" + DestIPAddr.ToString() + ") threw: " + e.Message);
				}

				if( isNodeOrNetworkStopping )
					return;

				switch (se)
				{
					// An aborted connection falls through to the session removal and inactive
					// report after the switch.
					case SocketError.ConnectionAborted:
						// Server forced us to disconnect.
						break;
					case(SocketError.Success):
						if( bytes > 0)
						{
							// New bytes are added after any leftover partial frame. For example,
							// 30 buffered bytes plus a 50-byte read give an 80-byte recvBuffer.
							if (recvBuffer == null)
							{
								recvBuffer = new byte[bytes];
								System.Buffer.BlockCopy(tempRecvBuffer, 0, recvBuffer, 0, bytes);
							}
							else
							{
								byte[] allocBuffer = new byte[recvBuffer.Length + bytes];
								System.Buffer.BlockCopy(recvBuffer, 0, allocBuffer, 0, recvBuffer.Length);
								System.Buffer.BlockCopy(tempRecvBuffer, 0, allocBuffer, recvBuffer.Length, bytes);
								recvBuffer = allocBuffer;
							}
							// Fallback port used when the remote endpoint cannot be read. Either
							// port goes into the PhyAddress that error replies are sent to.
							ushort port = 3804;
							try
							{
								if (socket.RemoteEndPoint != null)
									port = (ushort)((IPEndPoint)socket.RemoteEndPoint).Port;
							}
							catch (System.Exception e)
							{
							TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
								TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
								DateTime.Now, "OnReceiveCompleted", "socket.RemoteEndPoint exception" + DestIPAddr.ToString() + ")\r\n" + e.ToString());
							}

							bool stop = false;
							// Keeps taking whole frames off the front of recvBuffer until the
							// parser asks for more data or reports an error.
							while (parseBufferIntoFrameAndPost(new PhyAddress(DestIPAddr, port), out stop))
								;

							// stop == false:  We didn't extract an entire message from our buffer.
							//                 Post another recv.
							// stop == true:   There was something wrong with the data in our buffer.
							//                 Let the connection get cleaned up.
							if( stop )
								return;

							// Posts the next receive. LastReceived is updated only when that
							// receive is accepted, and a failure reports the node inactive.
							IAsyncResult ar = AsyncReceiveFrame();
							if( ar == null )
							{
								protocol.FireConnectionInactive(this);
							}
							else
							{
							    LastReceived = DateTime.Now;
							}
							
							return;
						}
						// A successful read of zero bytes means the peer closed its side. The node
						// is reported inactive without removing the router session.
						protocol.FireConnectionInactive(this);
						return;
					default:
						TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
							TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
							DateTime.Now, "OnReceiveCompleted", "EndReceive(DestIPAddr=" + DestIPAddr.ToString() + ") socketerror=" + se);
						break;
				}
					
				{
					// Reached for an aborted connection and for any other socket error. Both drop
					// the router session and report the node inactive.
					Router router = Router.GlobalNetwork;
					if (router != null)
					{
						router.Sessions.RemoveSession(this.NodeAddr);
					}
				}

				protocol.FireConnectionInactive(this);
			}
			catch (System.Exception e)
			{
				// An error anywhere in the callback is only logged, so it cannot escape onto the
				// pool thread.
				TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
					TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
					DateTime.Now, "OnReceiveCompleted", "outer exception" + DestIPAddr.ToString() + ")\r\n" + e.ToString());
			}
		}

		// Called by TP pool thread
		// callback from BeginDisconnect
		private void OnCloseCompleted(IAsyncResult iar)
		{
			lock (myStreamLock)
			{
				try
				{
					socket.EndDisconnect(iar);
				}
				catch (System.Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "OnCloseCompleted", "DestIPAddr=" + DestIPAddr.ToString() + " threw " + e.Message);
				}

				// Clearing socket and connected here lets AsyncOpenSocket create a fresh socket
				// later. The node is then removed from the protocol.
				socket = null;
				connected = false;
			}

			protocol.RemoveNode(this);
		}

		// Callback from AsyncSend
		// Called by TP pool thread
		private void OnSendCompleted(IAsyncResult iar)
		{
			SocketError se = SocketError.Success;
			int count = -1;

			lock (myStreamLock)
			{
				// A null socket means the connection is already gone, so the completion is
				// ignored.
				if( socket == null )
				{
					return;
				}

				try
				{
					count = socket.EndSend(iar, out se);
                }
				catch (System.Exception e)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "OnSendCompleted", "EndSend(DestIPAddr=" + DestIPAddr.ToString() + ") threw exception: " + e.Message);
				}

				// The socket could have been already closed by NodeAddrDownDetect as we were waiting
				// for SendComplete to happen.
				if( isNodeOrNetworkStopping )
					return;

				// A failed send, or one that moved no bytes, ends the connection: the router
				// session is dropped and the node reported inactive. sendBuffer and
				// isAsyncSendOutstanding are left as they are.
				if ( count <= 0 || se != SocketError.Success )
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "OnSendCompleted", "EndSend(DestIPAddr=" + DestIPAddr.ToString() + ") socketerror=" + se + " count=" + count);
					{
						Router router = Router.GlobalNetwork;
						if (router != null)
						{
							router.Sessions.RemoveSession(this.NodeAddr);
						}
					}
					protocol.FireConnectionInactive(this);
					return;
				}

				// Handles partial sends. For example, with a 100-byte frame and 60 bytes sent,
				// sentBytes becomes 60 and SendFrame sends the last 40. Once the frame is done,
				// LoadSendBuffer loads the next queued frame, or clears the send state if the
				// queue is empty.
				sentBytes += count;
				if (sentBytes >= sendBuffer.Length)
					// The whole message was sent.
					LoadSendBuffer();
					
				if (sendBuffer != null)
					// We have more of the message to send on the socket.
					SendFrame();
			}
		}

		/// <summary>
		/// Handles our recvBuffer and looks for receive frames to assemble.
		/// </summary>
		/// <param name="phyAddr"></param>
		/// <returns>True means data was parsed and placed in its own buffer to be posted.
		/// We go back to loop to see if there is anymore.  False means we need to go off
		/// get some data.</returns>
		private bool parseBufferIntoFrameAndPost(PhyAddress phyAddr, out bool errorOccurred)
		{
			// Works on the front of recvBuffer: byte 0 must match the protocol version, and byte 1
			// is the header length. Nothing is parsed until byte 1 bytes are present, and the
			// frame waits until the header's total length has arrived. Any bad value reports the
			// node inactive, sets errorOccurred and returns false. It returns true only when a
			// frame was removed and bytes are left over.
			errorOccurred = false;
			
			// 1.  While we dont have a valid message, check bytes in recvbuffer
			if (recvBuffer.Length >= 2)
			{
				// If protocol version does not match, we're in trouble.
				if( recvBuffer[0] != IQTCP.IQNET_CURRENT_VERSION )
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "OnReceiveCompleted", "DestIPAddr=" + DestIPAddr.ToString() + " Bad HiQnet version");
					protocol.FireConnectionInactive(this);
					errorOccurred = true;
					return false;
				}

				// If the header length is bad, we're in trouble.
				if (((int)recvBuffer[1] - IQNetHeader.HEADER_PRE_LEN) <= 0)
				{
					TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
						TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
						DateTime.Now, "OnReceiveCompleted", "DestIPAddr=" + DestIPAddr.ToString() +
						" bad header len(" + recvBuffer[1] + ")");
					protocol.FireConnectionInactive(this);
					errorOccurred = true;
					return false;
				}

				// Only parse it if we've received the header
				if (recvBuffer.Length >= recvBuffer[1])
				{
					// An unparseable header gets an error reply to the sender before the
					// connection is dropped. The method and flags are logged only when at least 22
					// bytes exist to read them from.
					if( !IQNetHeader.IsHeaderParseable(recvBuffer) )
					{
						IQMessaging.SendErrorMessageHeaderBad(recvBuffer, phyAddr, null);
						if( recvBuffer.Length >= 22 )
						{
							TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
								TeltaNexEventLog.logCategory.NONE, TeltaNexEventLog.logPriority.NORMAL,
								DateTime.Now, "parseBufferIntoFrameAndPost",
								"DestIPAddr=" + DestIPAddr.ToString() + " bad header won't parse, msg=" +
								(ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(recvBuffer, HDR_MSB)) +
								" flags=" + (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(recvBuffer,
								IQNetHeader.Flags_f)));
						}
						else
						{
							TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
								TeltaNexEventLog.logCategory.NONE, TeltaNexEventLog.logPriority.NORMAL,
								DateTime.Now, "parseBufferIntoFrameAndPost",
								"DestIPAddr=" + DestIPAddr.ToString() + " bad header won't parse");
						}
						protocol.FireConnectionInactive(this);
						errorOccurred = true;
						return false;
					}

					IQFRAME recvFrame = new IQFRAME();

					try
					{
						recvFrame.Header = new IQNetHeader(recvBuffer);
					}
					catch (System.Exception e)
					{
						if( recvBuffer.Length >= 22 )
						{
							TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
								TeltaNexEventLog.logCategory.NONE, TeltaNexEventLog.logPriority.NORMAL,
								DateTime.Now, "parseBufferIntoFrameAndPost",
								"DestIPAddr=" + DestIPAddr.ToString() + " bad header won't parse, msg=" +
								(ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(recvBuffer, HDR_MSB)) +
								" flags=" + (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(recvBuffer,
								IQNetHeader.Flags_f)) +
								" exception=" + e);
						}
						else
						{
							TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
								TeltaNexEventLog.logCategory.NONE, TeltaNexEventLog.logPriority.NORMAL,
								DateTime.Now, "parseBufferIntoFrameAndPost",
								"DestIPAddr=" + DestIPAddr.ToString() +
								" bad header won't parse, exception=" + e);
						}
						protocol.FireConnectionInactive(this);
						errorOccurred = true;
						return false;
					}

					// If the header said the message was shorter than the default length,
					// we're in trouble.
					uint stated_hdrLen = recvFrame.Header.HeaderLen;
					// The parsed header length must equal byte 1. Otherwise the payload would
					// start at the wrong offset.
					if (stated_hdrLen != recvBuffer[1])
					{
						TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
							TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
							DateTime.Now, "OnReceiveCompleted", "DestIPAddr=" + DestIPAddr.ToString() +
							" bad header len(" + recvBuffer[1] + ")");
						protocol.FireConnectionInactive(this);
						errorOccurred = true;
						return false;
					}

					// If the header says the this message is pretty big (bigger than our buffer),
					// Then just return and get some more bytes.
					uint stated_totalLen = recvFrame.Header.TotalPacketLength;
                    // Waits for the whole frame. The payload is the bytes from the header length
                    // up to the total length; for example, a total of 60 with a 25-byte header
                    // gives 35 payload bytes.
                    if (recvBuffer.Length >= stated_totalLen)
					{
						// There is a payload...
                        if (stated_totalLen > stated_hdrLen)
						{
                            uint stated_payloadLen = stated_totalLen - stated_hdrLen;
                            byte[] tempPayload = new byte[(int)stated_payloadLen];
							System.Buffer.BlockCopy(recvBuffer, (int)stated_hdrLen, tempPayload, 0, (int)stated_payloadLen);
							recvFrame.Payload = tempPayload;

							// Things are still hosed if the message length didn't shake out.
							if (stated_totalLen != recvFrame.Header.TotalPacketLength)
							{
								TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
									TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
									DateTime.Now, "OnReceiveCompleted", "DestIPAddr=" + DestIPAddr.ToString() +
									" bad payload len(" + recvFrame.Header.PayloadLen + ")");
								IQMessaging.SendErrorMessageHeaderBad(recvBuffer, phyAddr, null);
								protocol.FireConnectionInactive(this);
								errorOccurred = true;
								return false;
							}
						}

						// Handle Goodbye messages
						if( recvFrame.Header.Method == (ushort)(METHODS.IQMSG_GOODBYE) )
						{
							// For a goodbye from this node itself, the node is marked and reported
							// inactive and pid stays 0. Otherwise pid is the sender's node
							// address. Either way, every child matching pid is marked and reported
							// inactive through its own protocol.
							ushort pid = 0;
							if( recvFrame.Header.Src.node == NodeAddr )
							{
								SeenGoodbye = true;
								protocol.FireConnectionInactive(this);
							}
							else
							{
								pid = recvFrame.Header.Src.node;
							}
							IQNetNode[] nodes = _children.NodesByID(pid);
							foreach (IQNetNode vn in nodes)
							{
								vn.SeenGoodbye = true;
								vn.protocol.FireConnectionInactive(vn);
							}
						}

						// Any whole frame counts as activity for this node. Children whose address
						// matches the sender also get their LastReceived updated, and the lookup
						// is skipped when the sender is this node.
						LastReceived = DateTime.Now;

						// If this is not the physical device update the last received
						// for any layered devices also.  But avoid dup loopkup on the 
						// physcial device
						if( recvFrame.Header.Src.node != this.NodeAddr)
						{
							IQNetNode[] nodes = _children.NodesByID(recvFrame.Header.Src.node);
							foreach (IQNetNode vn in nodes)
							{
								vn.LastReceived = DateTime.Now;
							}
						}

						// Inspect the message and do special stuff.
						bool postFrame = true;

						// Only discovery responses without the error flag are inspected. The
						// fixed-size discovery structure is read from the start of the payload,
						// and a payload too short to hold it makes the copy throw, which drops the
						// connection.
						if( recvFrame.Header.Method == (ushort)METHODS.IQMSG_DISCOVERRESP &&
							(recvFrame.Header.Flags & FLAGS.IQMSGFLAG_ERROR) == 0 )
						{
							// Make sure this doesn't come from the Process Core (we were getting the
							//  occasional error that Delta was shorter than TCPIPNetworkInfo).
							M_IQINFO_DISCO discoInfo = new M_IQINFO_DISCO();

							try
							{
								byte[] discoInfoPayload = new byte[discoInfo.SizeOf()];
								Buffer.BlockCopy(recvFrame.Payload, 0, discoInfoPayload, 0, discoInfo.SizeOf());
								discoInfo.FromByteArray(discoInfoPayload);
                                discoInfo.Twiddle();

							}
							catch (System.Exception e)
							{
								TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
									TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
									DateTime.Now, "Bad Message Format", "DestIPAddr=" + DestIPAddr.ToString() +
									" bad payload, parsing threw exception:\r\n" + e.ToString());
								IQMessaging.SendErrorMessageHeaderBad(recvBuffer, phyAddr, "Bad payload");
								protocol.FireConnectionInactive(this);
								errorOccurred = true;
								return false;
							}

							// If things are ok and the app or core guids are the same, Drop this frame!
							if( protocol.IsSameGuid(discoInfo.Guid.Guid, protocol.AppGuid) )
							{
								// A response whose GUID matches this application's GUID is not
								// posted.
								postFrame = false;
							}
							else if (recvFrame.Header.Src.node != NodeAddr)
							{
								// A response from a node other than this one must also carry the
								// network-info block after the discovery structure. A shorter
								// payload gets an error reply, and the connection is dropped.
								if( recvFrame.Payload.Length < discoInfo.SizeOf()+TCPIPNetworkInfo.Size )
								{
									TeltaNexEventLog.RenriRa.Log(recvFrame.Header.Src.node, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
										TeltaNexEventLog.logCategory.DISCOVERY, TeltaNexEventLog.logPriority.NORMAL,
										DateTime.Now, "bad frame 0", "Received invalid sized disco message\r\n" + discoInfo.ToString());
									IQMessaging.SendErrorMessageHeaderBad(recvBuffer, phyAddr, "Bad payload");
									protocol.FireConnectionInactive(this);
									errorOccurred = true;
									return false;
								}

								// Parse the remaining bytes into a TCPIPNetworkInfo structure
								int remSize = recvFrame.Payload.Length - discoInfo.SizeOf();
								byte[] remTmpBuf = new byte[remSize];
								System.Buffer.BlockCopy(recvFrame.Payload, discoInfo.SizeOf(), remTmpBuf, 0, remSize);

                                // A NetworkID of 1 selects TCPIPNetworkInfo. Any other value
                                // parses the same remaining bytes as AVBNetworkInfo.
                                TCPIPNetworkInfo netInfo = (discoInfo.NetworkID == 1) ? ( (TCPIPNetworkInfo)new TCPIPNetworkInfo(remTmpBuf) ):( (TCPIPNetworkInfo)new AVBNetworkInfo(remTmpBuf) );

								// Only the first response from a node address not already among
								// the children creates a child. A response from a known child is
								// posted normally.
								IQNetNode vn = _children.FirstNodeByID(discoInfo.Node);
								if( vn == null )
								{
									// The new child shares this node's local address, protocol and
									// timeout, and takes its address and cost from the discovery
									// data. Its MAC (6 bytes) and serial number (16 GUID bytes)
									// are copied in, and it sends through this node.
									vn = new IQNetNode(discoInfo.Node, this.SrcIPAddr, netInfo.IPAddr, protocol,
										this._connectionTimeout, discoInfo.Cost);
									vn.Parent = this;
									vn.SubnetMask = netInfo.SubnetMask;
									vn.Gateway = netInfo.Gateway;
									vn.UseDHCP = netInfo.UseDHCP;
									System.Buffer.BlockCopy(netInfo.MacAddr, 0, vn.MacAddr, 0, 6);
									System.Buffer.BlockCopy(discoInfo.Guid.Guid, 0, vn.SerialNr, 0, 16);
									this._children.Add(vn);

									// The DiscoverResp handler will check whether the DiscoverRespComplte is satisfied,
									// and transfer this object to the LIST of completely discovered remote devices.
									protocol.RoutedNodeHandleIncomingMessage(this.SrcIPAddr.ToString(), recvFrame);
									postFrame = false;
								}
							}
						}

						// Post the received frame as our event argument and blast out the event.
						if (postFrame)
							protocol.PostIncomingMessage(recvFrame);
						
						// We need to 'shift' the recvBuffer to remove the data copied into recvFrame
						if (recvBuffer.Length <= (int)stated_totalLen)
						{
							// If we consumed the entire buffer, then there is nothing left.
							recvBuffer = null;
							// The frame used the whole buffer, so recvBuffer is cleared and the
							// caller posts a new receive.
							return false;
						}
						else
						{
							// Keeps the bytes after the frame. For example, 150 buffered bytes
							// with a 100-byte frame leave 50, and returning true makes the caller
							// parse again.
							byte[] tempBuffer = new byte[recvBuffer.Length - (int)stated_totalLen];
							System.Buffer.BlockCopy(recvBuffer, (int)stated_totalLen, tempBuffer, 0, (int)(recvBuffer.Length - stated_totalLen));
							recvBuffer = tempBuffer;
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Called under myStreamLock when a frame has been fully sent. It first clears the send
		/// state, then loads the next queued frame if there is one, so isAsyncSendOutstanding stays
		/// true only while a frame is waiting to be sent.
		/// </summary>
		private void LoadSendBuffer()
		{
			isAsyncSendOutstanding = false;
			sendBuffer = null;
			sentBytes = -1;

			byte[] tempOutBuffer = GetNextOutMessage();
			if (tempOutBuffer != null)
			{
				sendBuffer = tempOutBuffer;
				sentBytes = 0;
				isAsyncSendOutstanding = true;
			}
		}

		// Called by AsyncSend and OnSendCompleted  
		// Each call should have locked us.
		private IAsyncResult SendFrame()
		{
			// Callers must hold myStreamLock and have sendBuffer and sentBytes set. It sends from
			// offset sentBytes to the end of the frame, and OnSendCompleted calls it again for any
			// remainder.
			IAsyncResult iar = null;
			SocketError se = SocketError.Success;

			try
			{
				iar = socket.BeginSend(sendBuffer, sentBytes, (sendBuffer.Length - sentBytes),
					SocketFlags.None, out se, new AsyncCallback(OnSendCompleted), null);
            }
			catch (System.Exception e)
			{
				TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
					TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
					DateTime.Now, "sendPartialFrame", "BeginSend(DestIPAddr=" + DestIPAddr.ToString() + ") threw " + e.Message);
			}

			if( se != SocketError.Success )
			{
				TeltaNexEventLog.RenriRa.Log(NodeAddr, TeltaNexEventLog.logType.VALRIBEX_ENGINEERING,
					TeltaNexEventLog.logCategory.MESSAGE_HANDLING, TeltaNexEventLog.logPriority.NORMAL,
					DateTime.Now, "sendPartialFrame", "BeginSend(DestIPAddr=" + DestIPAddr.ToString() + ") socketerror " + se);
			}

			// A send that throws or returns a SocketError drops the router session and reports the
			// node inactive. The returned value is then null or failed.
			if (iar == null || se != SocketError.Success)
			{
                {
                    Router router = Router.GlobalNetwork;
                    if (router != null)
                    {
                        router.Sessions.RemoveSession(this.NodeAddr);
                    }
                }
				protocol.FireConnectionInactive(this);
			}

			return iar;
		}

		private void StartSendingAndReceiving()
		{
			// A proxy child starts no receive of its own. Any node then sends frames queued before
			// the connection came up, unless a send is already in flight.
			if( !isProxyChild )
			{
				AsyncReceiveFrame();
			}

			lock(myStreamLock)
			{
				if( !isAsyncSendOutstanding )
				{
					LoadSendBuffer();
					if (sendBuffer != null)
						SendFrame();
				}
			}
		}

		private void AddOutMessageToFront(byte[] msg)
		{
            lock (outMessageQueue)
            {
                // Puts the frame at the head of the queue, so it is the next one GetNextOutMessage
                // returns.
                outMessageQueue.Insert(0, msg);
            }
		}

		private void AddOutMessageToBack(byte[] msg)
		{
            
            lock (outMessageQueue)
            {
                // Only a whole MULTISVSET frame (long enough for a header, and without the
                // multipart flag) is merged. Any other frame is simply appended.
                if (msg.Length >= IQNetHeader.HEADER_LEN_DEFAULT &&
                    msg[HDR_MSB] == (ushort)METHODS.IQMSG_MULTISVSET >> 8 &&
                    msg[HDR_LSB] == ((ushort)METHODS.IQMSG_MULTISVSET & 0xff))
                {
                    IQFRAME mi = MakeFrameFromBytes(msg);
                    if (mi != null && (mi.Header.Flags & FLAGS.IQMSGFLAG_MULTIPART) == 0)
                    {
                        // Get the SVs from the message we're adding to the queue.
                        M_IQDATA_MULTISVSET miPayload = new M_IQDATA_MULTISVSET();
                        miPayload.FromByteArray(mi.Payload);
                        miPayload.Twiddle();

                        // Looks for a queued MULTISVSET with the same source and destination whose
                        // SV IDs match the new frame's in number and order. The first such frame
                        // is replaced in place by the new one. For example, a queued frame for IDs
                        // 4,7 is replaced by a new frame for 4,7, but not by one for 7,4.
                        for (int i = 0; i < outMessageQueue.Count; ++i)
                        {
                            byte[] oqMsg = (byte[])outMessageQueue[i];
                            if (oqMsg.Length >= IQNetHeader.HEADER_LEN_DEFAULT &&
                                oqMsg[HDR_MSB] == (ushort)METHODS.IQMSG_MULTISVSET >> 8 &&
                                oqMsg[HDR_LSB] == ((ushort)METHODS.IQMSG_MULTISVSET & 0xff))
                            {
                                IQFRAME oq = MakeFrameFromBytes(oqMsg);
                                if (oq != null && oq.Header.Method == (ushort)METHODS.IQMSG_MULTISVSET &&
                                    oq.Header.Src == mi.Header.Src &&
                                    oq.Header.Dest == mi.Header.Dest)
                                {
                                    // Get the SVs from the message in the queue.
                                    M_IQDATA_MULTISVSET oqPayload = new M_IQDATA_MULTISVSET();
                                    oqPayload.FromByteArray(oq.Payload);
                                    oqPayload.Twiddle();

                                    // Same lists of SVs? Then replace the queued message.
                                    if (oqPayload.SvList.Length == miPayload.SvList.Length)
                                    {
                                        bool same = true;
                                        for (int j = 0; j < oqPayload.SvList.Length; ++j)
                                        {
                                            if (oqPayload.SvList[j].ID != miPayload.SvList[j].ID)
                                            {
                                                same = false;
                                                break;
                                            }
                                        }
                                        if (same)
                                        {
                                            outMessageQueue[i] = msg;
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Appended when no queued frame was replaced.
                outMessageQueue.Add(msg);
            }
		}
		#endregion

		public static IQFRAME MakeFrameFromBytes(byte[] pbMessage)
		{
			// Builds a frame from one complete message and returns null if the bytes are too short
			// for the prefix, the header or the stated payload, or if the version does not match.
			// The payload is the bytes from the header length up to the total length.
			int rcvdBytes = pbMessage.Length;

			// Parse out the version starting byte and the header len byte
			if (rcvdBytes < IQNetHeader.HEADER_PRE_LEN)
				return null;

			byte[] dfhbHdrBytes = new byte[IQNetHeader.HEADER_PRE_LEN];
			for (int i = 0; i < IQNetHeader.HEADER_PRE_LEN; ++i)
				dfhbHdrBytes[i] = pbMessage[i];

			// Parse out the additional header information
			int additionalHeaderLen = ((int)dfhbHdrBytes[1]) - IQNetHeader.HEADER_PRE_LEN;
			if (additionalHeaderLen < 0 ||
				rcvdBytes < IQNetHeader.HEADER_PRE_LEN + additionalHeaderLen)
				return null;

			byte[] theRestOfTheHeader = new byte[additionalHeaderLen];
			for (int j = IQNetHeader.HEADER_PRE_LEN, k = 0; k < additionalHeaderLen; ++k)
			{
				theRestOfTheHeader[k] = pbMessage[j];
				++j;
			}

			IQFRAME IQFRAMEMsg = new IQFRAME();
			IQFRAMEMsg.Header = new IQNetHeader(dfhbHdrBytes[0], dfhbHdrBytes[1], theRestOfTheHeader);
			if (IQFRAMEMsg.Header.Version != IQTCP.IQNET_CURRENT_VERSION)
				return null;

			// Parse out the payload
			int dataLen = (int)IQFRAMEMsg.Header.TotalPacketLength - dfhbHdrBytes[1];
			// The payload length comes from the header's total length minus byte 1. The buffer
			// must hold all of it, so a frame cut short yields null rather than a short payload.
			if (rcvdBytes < IQNetHeader.HEADER_PRE_LEN + additionalHeaderLen + dataLen)
				return null;

			// A frame with no payload bytes keeps whatever Payload IQFRAME starts with.
			if (dataLen > 0)
			{
				IQFRAMEMsg.Payload = new byte[dataLen];
				for (int p = IQNetHeader.HEADER_PRE_LEN + additionalHeaderLen, q = 0; q < dataLen; ++q)
				{
					IQFRAMEMsg.Payload[q] = pbMessage[p];
					++p;
				}
			}

			return IQFRAMEMsg;
		}

		private byte[] GetNextOutMessage()
		{
			byte[] m = null;

            lock (outMessageQueue)
            {
                // Removes and returns the oldest queued frame, or null when the queue is empty.
                if (outMessageQueue.Count != 0)
                {
                    m = (byte[])outMessageQueue[0];
                    outMessageQueue.RemoveAt(0);
                }
            }

			return m;
		}

		public void ClearOutMessageQueue()
		{
            lock (outMessageQueue)
            {
                // Drops every queued frame. A frame already in sendBuffer is not affected and is
                // still sent.
                outMessageQueue.Clear();
            }
		}

		public bool MessageAvailable
		{
			get
			{
				bool available = false;
                lock (outMessageQueue)
                {
                    // Read under the queue lock. The answer can change as soon as the lock is
                    // released, so callers that act on it do so while holding myStreamLock.
                    available = !(outMessageQueue.Count == 0);
                }

				return available;
			}
		}
	}
}
