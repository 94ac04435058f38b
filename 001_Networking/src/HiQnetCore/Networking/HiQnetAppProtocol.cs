/*
 * Connects this program to remote HiQnet applications through one shared HQLClient: it broadcasts
 * discovery frames over UDP, turns incoming discovery frames that arrive with a socket into
 * per-application TCP sessions, and routes outbound frames to those sessions or to UDP. Inbound
 * frames come from TCPListener's subscription to the client's ReceiveHiQnetFrame event.
 * HQLFrameReceived then queues unicast discovery queries for a later reply, or filters the frame
 * and passes it to InboundPut. Each SANetNode runs its own asynchronous receive loop and a queued
 * send loop on its socket, and reports closure through a delegate shared with KeepAliveTimer. The
 * _discoAnnounce timer drives discovery cycles, pending Set Address changes and unicast replies.
 * Start fills the discovery set and starts that timer, and Stop tears everything down. The client,
 * its user count, the list of started instances and the bridging table are static and shared by
 * all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using Timer = System.Timers.Timer;


namespace  TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Protocol bound to one local IPv4 address; frames reach Router code through InboundPut and
    /// leave through OutboundPut, which picks TCP, UDP unicast or UDP broadcast from the header's
    /// node addresses and flags.
    /// </summary>
    public class HiQnetAppProtocol : Protocol
    {
        #region Structs and Enums

        /// <summary>
        /// Thin sender over the HQLClient's UDP calls; when the client passed in is null, every
        /// send returns S_FAIL and nothing is reported.
        /// </summary>
        private class UDPListener
        {
            #region Private fields

            private HQLClient _hqlClient;
            private IPAddress _localIP;
            /// <summary>
            /// Called with the serialized bytes only after a send returns S_OK; the protocol passes
            /// IQFrameSent here, so this is what counts UDP frames sent.
            /// </summary>
            private SANetNode.IQFrameSentHandler _frameSentDelegate;

            #endregion Private fields

            #region Constructors

            public
                UDPListener( HQLClient hqlClient,
                             IPAddress localIP,
                             SANetNode.IQFrameSentHandler frameSentDelegate )
            {
                _hqlClient = hqlClient;
                _localIP = localIP;
                _frameSentDelegate = frameSentDelegate;
            }

            #endregion Constructors

            #region Public methods

            /// <summary>
            /// Serializes the frame, then broadcasts it with the local address and the header's
            /// source node as sender; the HQLClient status code is returned unchanged, so S_OK
            /// means the client accepted the send.
            /// </summary>
            public
                int SendBroadcast( IQFRAME frame )
            {
                int stat = S_FAIL;

                byte[] buffer = SANetNode.FrameToByteArray( frame );
                if ( _hqlClient != null )
                {
                    // IPAddress.Address yields the IPv4 address as a long; the uint cast keeps its
                    // 32 bits in the same byte order, which is the form the HQLClient calls in
                    // this file take.
                    stat = IQTCP.ListenerSendBroadcastUDP( "HiQnetAppProtocol.UDPListener.SendBroadcast",
                                                           buffer,
                                                           buffer.Length,
                                                           _hqlClient,
                                                           ( uint )_localIP.Address,
                                                           frame.Header.Src.node );
                    if ( ( stat == S_OK )
                         && ( _frameSentDelegate != null ) )
                    {
                        _frameSentDelegate( buffer );
                    }
                }
                return stat;
            }

            /// <summary>
            /// Same as SendBroadcast, but also passes the target IPv4 address and the header's
            /// destination node so the frame goes to a single host.
            /// </summary>
            public
                int SendUnicast( IQFRAME frame, IPAddress ipAddress )
            {
                int stat = S_FAIL;

                byte[] buffer = SANetNode.FrameToByteArray( frame );
                if ( _hqlClient != null )
                {
                    stat = IQTCP.ListenerSendUDP( "HiQnetAppProtocol.UDPListener.SendUnicast",
                                                  buffer,
                                                  buffer.Length,
                                                  _hqlClient,
                                                  ( uint )_localIP.Address,
                                                  frame.Header.Src.node,
                                                  ( uint )ipAddress.Address,
                                                  frame.Header.Dest.node );
                    if ( ( stat == S_OK )
                         && ( _frameSentDelegate != null ) )
                    {
                        _frameSentDelegate( buffer );
                    }
                }
                return stat;
            }

            #endregion Public methods
        }

        /// <summary>
        /// Bridges HQLClient frame events to a handler; the event subscription made in the
        /// constructor is only removed by Dispose(true), so until then the static client keeps this
        /// object reachable.
        /// </summary>
        private class TCPListener : IDisposable
        {
            #region Public delegates

            /// <summary>
            /// Receives the decoded frame, the raw FrameInfo and a socket, which is null when the
            /// client supplied no protocol info.
            /// </summary>
            public delegate void HQLFrameReceivedHandler( FrameInfo frameInfo, IQFRAME frame, Socket socket );

            #endregion Public delegates

            #region Private fields

            private HQLClient _hqlClient;
            private IPAddress _localIP;
            private bool _alreadyDisposed = false;

            private HQLFrameReceivedHandler FrameReceived;

            /// <summary>
            /// Set under the instance lock in Dispose; the event handler checks it under the same
            /// lock, so once Dispose(true) returns no later event reaches FrameReceived.
            /// </summary>
            private bool _shutdown = false;

            #endregion Private fields

            #region Constructors

            public TCPListener( HQLClient hqlClient, IPAddress localIP, HQLFrameReceivedHandler frameReceivedDelegate )
            {
                _hqlClient = hqlClient;
                _localIP = localIP;

                // A null delegate leaves FrameReceived null, and incoming frames are then decoded
                // but dropped.
                if ( frameReceivedDelegate != null )
                {
                    FrameReceived = frameReceivedDelegate;
                }
                if ( _hqlClient != null )
                {
                    // Subscribing only happens with a non-null client, so an instance built while
                    // no client exists never receives frames.
                    _hqlClient.ReceiveHiQnetFrame += new ReceiveHiQnetFrameHandler( _hqlClient_ReceiveHiQnetFrame );
                }
            }

            #endregion Constructors

            #region Destructor
            /// <summary>
            /// The finalizer passes false, which only marks the object disposed and leaves the
            /// event subscription and the client untouched.
            /// </summary>
            ~TCPListener()
            {
                Dispose( false );
            }

            #endregion Destructor

            #region Protected methods

            /// <summary>
            /// Guarded so a second call does nothing; the unsubscribe and the handler reset happen
            /// only on an explicit Dispose.
            /// </summary>
            protected virtual void Dispose( bool isDisposing )
            {
                if ( _alreadyDisposed )
                {
                    return;
                }

                _alreadyDisposed = true;
                if ( isDisposing )
                {
                    lock ( this )
                    {
                        _shutdown = true;
                        if ( _hqlClient != null )
                        {
                            // Removing works with a freshly built delegate because delegate
                            // equality compares the target object and method, not the delegate
                            // instance.
                            _hqlClient.ReceiveHiQnetFrame -= new ReceiveHiQnetFrameHandler( _hqlClient_ReceiveHiQnetFrame );
                        }
                        this.FrameReceived = null;
                    }
                }
            }

            #endregion Protected methods

            #region private methods

            /// <summary>
            /// Runs on the HQLClient's event thread; the whole body holds the instance lock, so
            /// frames are handed to FrameReceived one at a time and never after shutdown.
            /// </summary>
            private void _hqlClient_ReceiveHiQnetFrame(  ref FrameInfo frameInfo,
                                                        ushort protocolInfoLength,
                                                        IntPtr protocolInfo )
            {
                IQFRAME frame;
                Socket s;

                lock ( this )
                {
                     if ( _shutdown )
                    {
                        return;
                    }

                    try
                    {
                        // Accepts a frame whose target IP is 0, all ones (0xFFFFFFFF, broadcast)
                        // or this listener's own address; a frame aimed at any other address
                        // belongs to another local interface and is ignored.
                        if ( (frameInfo.ipAddressTarget != 0)
                            && ( frameInfo.ipAddressTarget != Convert.ToUInt32( "FFFFFFFF", 16 ) )
                            && (frameInfo.ipAddressTarget != _localIP.Address))
                        {
                            return;
                        }

                        frame = IQTCP.MakeFrameFromFrameInfo( ref frameInfo );
                        if ( frame == null )
                        {
                            return;
                        }

                        s = null;
                        // A socket is only built when the client attached protocol info; a null
                        // socket later tells HQLFrameReceived that the frame did not arrive on a
                        // TCP connection.
                        if ( protocolInfoLength > 0 && protocolInfo != IntPtr.Zero )
                        {
                            s = IQTCP.MakeSocketFromProtoInfo( protocolInfoLength, protocolInfo );
                        }
                        if ( FrameReceived != null )
                        {
                            FrameReceived( frameInfo, frame, s );
                        }
                    }
                    catch ( Exception ex )
                    {
                        // Any failure while decoding or in the handler is logged and swallowed, so
                        // one bad frame does not escape into the HQLClient callback.
                        RenriRa.Log( 0,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    "ReceiveHiQnetFrame",
                                    ex.ToString() );
                    }
                }
            }
            #endregion private methods

            #region Public interface

            #region Methods
            public void Dispose()
            {
                Dispose( true );
                GC.SuppressFinalize( this );
            }
            #endregion Methods

            #endregion Public interface
        }
        /// <summary>
        /// Ends sessions that have gone quiet: every 10 seconds it passes each node whose last
        /// complete frame is more than 25 seconds old to the close handler, unless IgnoreTimeouts
        /// is set.
        /// </summary>
        private class KeepAliveTimer : IDisposable
        {
            #region Private fields

            private bool _alreadyDisposed = false;
            /// <summary>
            /// A System.Timers.Timer repeats by default, so the 10000 ms interval gives a check
            /// roughly every 10 seconds until Dispose stops it.
            /// </summary>
            private Timer _keepAlive = new Timer( 10000.0 );
            private SANetNodeCollection _hiQnetApps;
            private event CloseSANetNodeHandler CloseSANetNode;
            private bool _ignoreTimeouts = false;

            #endregion Private fields

            #region Constructors

            public KeepAliveTimer( SANetNodeCollection hiQnetApps, CloseSANetNodeHandler closeSANetNode )
            {
                _hiQnetApps = hiQnetApps;
                // The handler is the protocol's CloseSANetNode, which closes the socket and
                // removes the node, so a timed-out node leaves the collection during the same
                // tick.
                this.CloseSANetNode += closeSANetNode;
                _keepAlive.Elapsed += new ElapsedEventHandler( _keepAlive_Elapsed );
                _keepAlive.Start();
            }

            #endregion Constructors

            #region Destructor

            ~KeepAliveTimer()
            {
                Dispose( false );
            }

            #endregion Destructor

            #region Private Methods

            /// <summary>
            /// Runs on a thread-pool thread for each tick; with IgnoreTimeouts set, sessions are
            /// never ended by age, only by socket errors or explicit closes.
            /// </summary>
            private void _keepAlive_Elapsed( object sender, ElapsedEventArgs e )
            {
                if ( this.IgnoreTimeouts )
                {
                    return;
                }
                try
                {
                    DateTime now = DateTime.Now;
                    // GetItems returns a snapshot array, so the close handler can remove nodes
                    // from the collection while this loop is still walking them.
                    foreach ( SANetNode node in _hiQnetApps.GetItems() )
                    {
                        //                        [Rule of Thumb]
                        //                            When in doubt, let the session time out.
                        if ( node.LastReceived.AddSeconds( 25.0 ) < now )
                        {
                            if ( this.CloseSANetNode != null )
                            {
                                this.CloseSANetNode( node );
                            }
                        }
                    }
                }
                catch ( Exception ex )
                {
                    RenriRa.Log( 0,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                "_keepAlive_Elapsed",
                                ex.ToString() );
                }
            }

            /// <summary>
            /// Only an explicit Dispose stops and releases the timer; the finalizer path just marks
            /// the object disposed.
            /// </summary>
            protected virtual void Dispose( bool isDisposing )
            {
                if ( _alreadyDisposed )
                {
                    return;
                }

                _alreadyDisposed = true;
                if ( isDisposing )
                {
                    _keepAlive.Stop();
                    _keepAlive.Dispose();
                    _keepAlive = null;
                }
            }

            #endregion Private Methods

            #region Public interface

            #region Methods
            public void Dispose()
            {
                Dispose( true );
                GC.SuppressFinalize( this );
            }

            #endregion Methods

            #region Properties
            /// <summary>
            /// Set through SetDeviceNoOffline; it is read on each tick, so changing it takes effect
            /// at the next tick without restarting the timer.
            /// </summary>
            public bool IgnoreTimeouts
            {
                get { return _ignoreTimeouts; }
                set { _ignoreTimeouts = value; }
            }


            #endregion Properties

            #endregion Public interface
        }
        /// <summary>
        /// Thread-safe list of sessions; every public member locks the list itself, and a node is
        /// found by a 32-bit key built from its application node ID and its node-bot node ID.
        /// </summary>
        private class SANetNodeCollection
        {
            #region Private fields

            /// <summary>
            /// Scratch key read by the MatchKey predicate; it is only written under the list lock
            /// right before Exists or Find, so two concurrent lookups cannot see each other's key.
            /// </summary>
            private uint _locatingKey = 0;
            private List<SANetNode> _saNetNodes = new List<SANetNode>();

            #endregion Private fields

            #region Constructors

            public SANetNodeCollection()
            {
            }

            #endregion constructors

            #region Private Methods

            /// <summary>
            /// Predicate handed to List.Exists and List.Find; it only gives the right answer while
            /// the caller holds the list lock and has just set _locatingKey.
            /// </summary>
            private bool MatchKey( SANetNode nni )
            {
                return (this.MakeKey( nni.HiQnetAppNodeID, nni.NodeBotNodeID ) == _locatingKey);
            }

            /// <summary>
            /// Application ID goes in the high 16 bits and node-bot ID in the low 16. Example:
            /// application 0x0012 with node bot 0x0034 gives key 0x00120034.
            /// </summary>
            private uint MakeKey( ushort hiQnetAppNodeID, ushort nodeBotNodeID )
            {
                return (uint)((uint)hiQnetAppNodeID << 16 | nodeBotNodeID);
            }

            #endregion Private Methods

            #region Public interface

            #region Methods

            public int Count
            {
                get
                {
                    int count = 0;
                    lock(_saNetNodes)
                    {
                        count = _saNetNodes.Count;
                    }
                    return count;
                }
            }

            /// <summary>
            /// Returns a copy taken under the lock, so callers can iterate it while other threads
            /// add or remove nodes.
            /// </summary>
            public SANetNode[] GetItems()
            {
                SANetNode[] items;

                lock ( _saNetNodes )
                {
                    items = _saNetNodes.ToArray();
                }
                return items;
            }

            public bool SANetNodeExists( ushort hiQnetAppNodeID, ushort nodeBotNodeID )
            {
                bool exists;

                lock ( _saNetNodes )
                {
                    _locatingKey = this.MakeKey( hiQnetAppNodeID, nodeBotNodeID );
                    exists = _saNetNodes.Exists( new Predicate<SANetNode>( this.MatchKey ) );
                }
                return exists;
            }

            /// <summary>
            /// True when any session exists for the application, whatever node bot it is connected
            /// to.
            /// </summary>
            public bool HiQnetAppExists( ushort hiQnetAppNodeID )
            {
                return ( this.FetchFirstSANetNodeForHiQnetApp( hiQnetAppNodeID ) != null );
            }

            /// <summary>
            /// Replaces rather than duplicates: an existing node with the same key has its socket
            /// closed asynchronously and is removed before the new one is added. The nested calls
            /// lock the same list again, which Monitor allows on the same thread.
            /// </summary>
            public void AddSANetNode( SANetNode hiQnetApp )
            {
                lock ( _saNetNodes )
                {
                    if ( this.SANetNodeExists( hiQnetApp.HiQnetAppNodeID, hiQnetApp.NodeBotNodeID ) )
                    {
                        SANetNode node = this.FetchSANetNode( hiQnetApp.HiQnetAppNodeID, hiQnetApp.NodeBotNodeID );
                        if ( node != null )
                        {
                            node.AsyncCloseSocket();
                            _saNetNodes.Remove( (SANetNode)node );
                        }
                    }
                    _saNetNodes.Add( hiQnetApp );
                }
            }

            public SANetNode FetchSANetNode( ushort hiQnetAppNodeID, ushort nodeBotNodeID )
            {
                SANetNode node;

                lock ( _saNetNodes )
                {
                    _locatingKey = this.MakeKey( hiQnetAppNodeID, nodeBotNodeID );
                    node = _saNetNodes.Find( new Predicate<SANetNode>( this.MatchKey ) );
                }
                return node;
            }

            /// <summary>
            /// Collects every session whose node-bot ID matches; the result is never null and is
            /// empty when nothing matches.
            /// </summary>
            public List<SANetNode> Fetch127001Bot(ushort nodeBotNodeID)
            {
                List<SANetNode> result = new List<SANetNode>();
                lock (_saNetNodes)
                {
                    foreach (SANetNode node in _saNetNodes)
                    {
                        if (node.NodeBotNodeID == nodeBotNodeID)
                        {
                            result.Add(node);
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Returns the first match in insertion order, or null; callers use it when any session
            /// for the application will do.
            /// </summary>
            public SANetNode FetchFirstSANetNodeForHiQnetApp( ushort hiQnetAppNodeID )
            {
                lock ( _saNetNodes )
                {
                    foreach ( SANetNode node in _saNetNodes )
                    {
                        if ( node.HiQnetAppNodeID == hiQnetAppNodeID )
                        {
                            return node;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// When no node matches, FetchSANetNode returns null and List.Remove(null) returns
            /// false, because AddSANetNode dereferences its argument before adding and so the list
            /// never holds null.
            /// </summary>
            public bool RemoveSANetNode( ushort hiQnetAppNodeID, ushort nodeBotNodeID )
            {
                bool removed;

                lock ( _saNetNodes )
                {
                    removed = _saNetNodes.Remove( this.FetchSANetNode( hiQnetAppNodeID, nodeBotNodeID ) );
                }
                return removed;
            }

            public void Clear()
            {
                lock ( _saNetNodes )
                {
                    _saNetNodes.Clear();
                }
            }

            #endregion Methods

            #region Overrides

            /// <summary>
            /// Dump for logging; any exception is written into the text instead of being thrown.
            /// </summary>
            public override string ToString()
            {
                StringBuilder log = new StringBuilder();

                try
                {
                    log.AppendLine( "===== " + this.GetType().ToString() + " =====" );

                    SANetNode[] nodes = this.GetItems();
                    log.AppendLine("  ===== Count =====");
                    log.AppendLine(nodes.Length.ToString());

                    foreach ( SANetNode node in nodes )
                    {
                        log.Append( node.ToString() );
                    }
                }
                catch ( Exception ex )
                {
                    log.AppendLine( ex.ToString() );
                }
                return log.ToString();
            }

            #endregion Overrides

            #endregion Public interface
        }
        /// <summary>
        /// One TCP session with a remote application. The discovery frame that opened it supplies
        /// its IDs and network info, the receive loop starts in the constructor, and outbound
        /// frames go through a queue so only one send is in flight.
        /// </summary>
        internal class SANetNode
        {
            #region Public delegates

            /// <summary>
            /// Receives each complete frame decoded from the TCP stream.
            /// </summary>
            public delegate void IQFrameReceivedHandler( IQFRAME frame );

            /// <summary>
            /// Receives the bytes of each frame after all of them have been sent.
            /// </summary>
            public delegate void IQFrameSentHandler( byte[] frame );

            #endregion Public delegates

            #region Private fields

            private IQNetHeader _discoHeader;
            private M_IQINFO_DISCO _discoPayload;
            private TCPIPNetworkInfo _netInfo;
            private Socket _hiQnetAppNodeBotSocket;
            /// <summary>
            /// Starts at header size and is replaced with a larger array once the header shows a
            /// longer frame; it is reset to header size after each complete frame.
            /// </summary>
            private byte[] _receiveFrame = new byte[IQNetHeader.HEADER_LEN_DEFAULT];
            private int _receivedCount = 0;
            /// <summary>
            /// _sendFrame is non-null exactly while a serialized frame is being written; _sentCount
            /// is how many of its bytes are already on the wire. All three are used under the
            /// socket lock.
            /// </summary>
            private Queue<IQFRAME> _sendQ = new Queue<IQFRAME>();
            private byte[] _sendFrame = null;
            private int _sentCount = 0;
            private IQFrameReceivedHandler IQFrameReceived;
            private IQFrameSentHandler IQFrameSent;
            private CloseSANetNodeHandler CloseSANetNode;
            /// <summary>
            /// Starts at construction time, giving a new session the full 25-second grace before
            /// KeepAliveTimer can close it.
            /// </summary>
            private DateTime _lastReceived = DateTime.Now;

            #endregion Private fields

            #region Constructors

            /// <summary>
            /// Parses the discovery payload, then reads a TCPIPNetworkInfo block that follows it
            /// directly; a null payload leaves _netInfo null, which callers test for. Failures are
            /// logged and the partly set object is still returned.
            /// </summary>
            public SANetNode( IQFRAME disco,
                              Socket hiQnetAppNodeBotSocket,
                              IQFrameReceivedHandler frameReceived,
                              IQFrameSentHandler frameSent,
                              CloseSANetNodeHandler closeSANetNode )
            {
                try
                {
                    _discoHeader = disco.Header;
                    _discoPayload = new M_IQINFO_DISCO();

                    if ( disco.Payload != null )
                    {
                        _discoPayload.FromByteArray( disco.Payload );
                        // Twiddle is applied after FromByteArray here and everywhere else in this
                        // file before payload fields are read.
                        _discoPayload.Twiddle();
                        int ofs = _discoPayload.SizeOf();
                        byte[] payld = new byte[TCPIPNetworkInfo.Size];
                        Buffer.BlockCopy( disco.Payload, ofs, payld, 0, (int)TCPIPNetworkInfo.Size );
                        _netInfo = new TCPIPNetworkInfo( payld );
                    }

                    _hiQnetAppNodeBotSocket = hiQnetAppNodeBotSocket;
                    this.IQFrameReceived = frameReceived;
                    this.IQFrameSent = frameSent;
                    this.CloseSANetNode = closeSANetNode;
                    // Starts the receive loop by asking for exactly one header's worth of bytes at
                    // offset 0.
                    this.AsyncReceiveFrame( 0, IQNetHeader.HEADER_LEN_DEFAULT );
                }
                catch ( Exception ex )
                {
                    RenriRa.Log( 0,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                "SANetNode",
                                ex.ToString() );
                }
            }

            #endregion Constructors

            #region Private methods

            /// <summary>
            /// Starts one asynchronous read into _receiveFrame at the given offset. If the read
            /// cannot start, the Router session for this node bot is removed and a close
            /// notification is queued. It locks the socket, the same object the send and close
            /// paths lock.
            /// </summary>
            private IAsyncResult AsyncReceiveFrame( int offset, int numBytes )
            {
                SocketError stat = SocketError.Success;

                IAsyncResult iar = null;
                try
                {

                    lock ( _hiQnetAppNodeBotSocket )
                    {
                        iar = _hiQnetAppNodeBotSocket.BeginReceive( _receiveFrame,
                                                                    offset,
                                                                    numBytes,
                                                                    SocketFlags.None,
                                                                    out stat,
                                                                    new AsyncCallback( OnReceiveCompleted ),
                                                                    null );
                    }
                }
                catch ( Exception ex )
                {
                    RenriRa.Log( this.HiQnetAppNodeID,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                NodeBotSADest,
                                ex.ToString() );
                }

                // SocketError.Success is 0, so any other status means BeginReceive reported a
                // failure without throwing.
                if ( (int)stat != 0 )
                {
                    RenriRa.Log( this.HiQnetAppNodeID,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                NodeBotSADest,
                                "_hiQnetApp.BeginReceive()=" + stat );
                }

                if ( iar == null || (int)stat != 0 )
                {
                    Router new_network = Router.GlobalNetwork;
                    if(new_network != null)
                    {
                        new_network.Sessions.RemoveSession( this.NodeBotNodeID );
                    }
                    this.NotifyCloseSANetNode( this );
                }
                return iar;
            }

            /// <summary>
            /// Stream reassembly: bytes are gathered until a full header is in, the frame length is
            /// read from it, and bytes are then gathered until that length is reached. The frame is
            /// then delivered, the state is reset and the next header read is started.
            /// </summary>
            private void OnReceiveCompleted( IAsyncResult iar )
            {
                SocketError stat = SocketError.Success;
                int bytesReceived = 0;
                try
                {
                    lock ( _hiQnetAppNodeBotSocket )
                    {
                        // A socket that has already been disconnected ends the loop here with no
                        // notification; the close path that disconnected it has already run.
                        if ( !_hiQnetAppNodeBotSocket.Connected )
                        {
                            return;
                        }

                        bytesReceived = _hiQnetAppNodeBotSocket.EndReceive( iar, out stat );
                    }
                }
                catch ( Exception ex )
                {
                    RenriRa.Log( this.HiQnetAppNodeID,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                NodeBotSADest,
                                ex.ToString() );
                }

                // ConnectionAborted skips logging but falls through to the common close code
                // below; unknown statuses are logged first and then closed the same way.
                switch ( stat )
                {
                    case SocketError.ConnectionAborted:
                        break;
                    case SocketError.Success:
                        {
                            // A successful read of zero bytes means the peer closed the
                            // connection; this path only queues the close notification and leaves
                            // the Router session alone.
                            if ( bytesReceived <= 0 )
                            {
                                this.NotifyCloseSANetNode( this );
                                return;
                            }

                            _receivedCount += bytesReceived;

                            // Example: if the first read returns 4 bytes, the next read asks for
                            // the rest of the header at offset 4.
                            if ( _receivedCount < IQNetHeader.HEADER_LEN_DEFAULT )
                            {
                                this.AsyncReceiveFrame( _receivedCount, IQNetHeader.HEADER_LEN_DEFAULT - _receivedCount );
                                return;
                            }

                            // The frame length is a 32-bit big-endian value at bytes 2 to 5 of the
                            // header. Example: bytes 00 00 00 40 there give 64.
                            int frameSize = IPAddress.NetworkToHostOrder( BitConverter.ToInt32( _receiveFrame, 2 ) );
                            // Oversized lengths end the session instead of allocating a buffer of
                            // that size.
                            if ( frameSize > IQTCP.MAX_MESSAGE_SIZE )
                            {
                                this.NotifyCloseSANetNode( this );
                                return;
                            }
                            // Grows the buffer in place of the old one and keeps the bytes already
                            // received, so later reads continue at the same offsets.
                            if ( _receiveFrame.Length < frameSize )
                            {
                                byte[] bigger = new byte[frameSize];
                                Buffer.BlockCopy( _receiveFrame, 0, bigger, 0, _receiveFrame.Length );
                                _receiveFrame = bigger;
                            }

                            // Example: with frameSize 64 and 30 bytes in, the else branch asks for
                            // 34 more at offset 30; once all 64 are in, this branch runs.
                            if ( _receivedCount == frameSize )
                            {
                                if ( IQFrameReceived != null )
                                {
                                    try
                                    {
                                        IQFRAME frame = new IQFRAME();
                                        frame.Header.FromByteArray( _receiveFrame );

                                        // Everything after the header length taken from the header
                                        // becomes the payload; a frame that is only a header gets
                                        // a null payload.
                                        if ( frameSize > frame.Header.HeaderLen )
                                        {
                                            byte[] payld = new byte[frameSize - frame.Header.HeaderLen];
                                            Buffer.BlockCopy( _receiveFrame,
                                                              ( int )frame.Header.HeaderLen,
                                                                payld, 0, frameSize - frame.Header.HeaderLen );
                                            frame.Payload = payld;
                                        }
                                        else
                                        {
                                            frame.Payload = null;
                                        }
                                        IQFrameReceived( frame );
                                    }
                                    catch ( Exception ex )
                                    {
                                        RenriRa.Log( this.HiQnetAppNodeID,
                                                    logType.EVENT,
                                                    logCategory.COMM,
                                                    logPriority.MEDIUM,
                                                    DateTime.Now,
                                                    NodeBotSADest,
                                                    ex.ToString() );
                                    }
                                }

                                // LastReceived moves only after a whole frame, so a peer sending
                                // partial data still times out in KeepAliveTimer.
                                _lastReceived = DateTime.Now;
                                _receiveFrame = new byte[IQNetHeader.HEADER_LEN_DEFAULT];
                                _receivedCount = 0;
                                this.AsyncReceiveFrame( _receivedCount, IQNetHeader.HEADER_LEN_DEFAULT );
                                return;
                            }
                            else
                            {
                                this.AsyncReceiveFrame( _receivedCount, frameSize - _receivedCount );
                                return;
                            }
                        }
                    default:
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    "_hiQnetApp.EndReceive()=" + stat );
                        break;
                }

                // Shared end of the failure cases: drop the Router session for this node bot, then
                // queue the close notification.
                Router new_network = Router.GlobalNetwork;
                if (new_network != null)
                {
                    new_network.Sessions.RemoveSession(this.NodeBotNodeID);
                }
                this.NotifyCloseSANetNode(this);
            }

            /// <summary>
            /// Runs the close handler on a thread-pool thread instead of inside the caller, which
            /// may be a socket callback holding the socket lock. Each call queues its own
            /// notification.
            /// </summary>
            private void NotifyCloseSANetNode(SANetNode node)
            {
                if (this.CloseSANetNode != null)
                {
                    WaitCallback cb = new WaitCallback(x => { (this.CloseSANetNode)(x as SANetNode); });

                    ThreadPool.QueueUserWorkItem(cb, node);
                }
            }

            /// <summary>
            /// Runs when an asynchronous write ends, under the socket lock that SendFrame also
            /// takes, so the queue and the in-flight frame change together. Short writes are
            /// resumed, and a finished frame is reported before the next queued one starts.
            /// </summary>
            private void OnSendCompleted( IAsyncResult iar )
            {
                SocketError stat = SocketError.Success;
                int bytesSent = -1;
                lock ( _hiQnetAppNodeBotSocket )
                {

                    if ( !_hiQnetAppNodeBotSocket.Connected )
                    {
                        return;
                    }

                    try
                    {
                        bytesSent = _hiQnetAppNodeBotSocket.EndSend( iar, out stat );
                    }
                    catch ( Exception ex )
                    {
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    ex.ToString() );
                    }

                    // bytesSent keeps its initial -1 when EndSend throws, so an exception also
                    // takes this close path.
                    if ( bytesSent <= 0 || (int)stat != 0 )
                    {
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    "EndSend()=" + stat + " count=" + bytesSent );
                        Router new_network = Router.GlobalNetwork;
                        if (new_network != null)
                        {
                            new_network.Sessions.RemoveSession(this.NodeBotNodeID);
                        }
                        this.NotifyCloseSANetNode( this );
                        return;
                    }

                    _sentCount += bytesSent;

                    // Example: a 100-byte frame with 60 bytes written so far sends the remaining
                    // 40 starting at offset 60.
                    if ( _sentCount < _sendFrame.Length )
                    {
                        this.AsyncSendFrame();
                    }
                    else
                    {
                        if ( this.IQFrameSent != null )
                        {
                            this.IQFrameSent( _sendFrame );
                        }
                        // Clearing the in-flight frame is what lets DequeueAndSend start the next
                        // queued frame.
                        _sendFrame = null;
                        this.DequeueAndSend();
                    }
                }
            }

            /// <summary>
            /// Completes the disconnect begun by AsyncCloseSocket; failures are logged only.
            /// </summary>
            private void OnCloseCompleted( IAsyncResult iar )
            {
                lock ( _hiQnetAppNodeBotSocket )
                {
                    try
                    {
                        _hiQnetAppNodeBotSocket.EndDisconnect( iar );
                    }
                    catch ( Exception ex )
                    {
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    ex.ToString() );
                    }
                }
            }

            #endregion Private methods

            #region Public Interface

            #region Constructors

            #endregion Constructors

            #region Methods

            /// <summary>
            /// Queues the frame under the socket lock and starts sending at once if nothing is in
            /// flight; otherwise OnSendCompleted picks it up later, so frames leave in call order.
            /// </summary>
            public void SendFrame( IQFRAME frame )
            {
                lock ( _hiQnetAppNodeBotSocket )
                {
                    _sendQ.Enqueue( frame );
                    this.DequeueAndSend();
                }
            }

            /// <summary>
            /// Callers hold the socket lock. It returns while a frame is in flight, so at most one
            /// BeginSend is outstanding per session.
            /// </summary>
            private void DequeueAndSend()
            {
                try
                {
                    if ( _sendFrame != null )
                    {
                        return;
                    }
                    if ( _sendQ.Count > 0 )
                    {
                        IQFRAME frame = _sendQ.Dequeue();
                        _sendFrame = FrameToByteArray( frame );
                        _sentCount = 0;
                        this.AsyncSendFrame();
                    }
                }
                catch ( Exception ex )
                {
                    RenriRa.Log( this.HiQnetAppNodeID,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                NodeBotSADest,
                                ex.ToString() );
                }
            }
            
            /// <summary>
            /// Builds a buffer of the header's TotalPacketLength, with the header bytes first and
            /// the payload right after. After a logged failure the result is null if the buffer was
            /// never allocated, otherwise the buffer as far as it was filled.
            /// </summary>
            public static byte[] FrameToByteArray( IQFRAME frame )
            {
                byte[] payld = null;
                try
                {
                    byte[] hdr = frame.Header.ToByteArray();
                    payld = new byte[frame.Header.TotalPacketLength];
                    Buffer.BlockCopy( hdr, 0, payld, 0, hdr.Length );
                    if ( frame.Payload != null )
                    {
                        Buffer.BlockCopy( frame.Payload, 0, payld, hdr.Length, frame.Payload.Length );
                    }

                }
                catch ( Exception ex )
                {
                    RenriRa.Log( 0,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                "Bad HiQnet frame",
                                ex.ToString() );
                }
                return payld;
            }
         
            /// <summary>
            /// Writes the unsent tail of _sendFrame; it takes no lock itself because it is only
            /// reached from code already holding the socket lock. A write that cannot start removes
            /// the Router session and queues a close notification.
            /// </summary>
            private IAsyncResult AsyncSendFrame()
            {
                IAsyncResult iar = null;
                SocketError stat = SocketError.Success;
                try
                {

                    iar = _hiQnetAppNodeBotSocket.BeginSend( _sendFrame,
                                                             _sentCount,
                                                             _sendFrame.Length - _sentCount,
                                                             SocketFlags.None,
                                                             out stat,
                                                             new AsyncCallback( OnSendCompleted ),
                                                             null );
                }
                catch ( Exception ex )
                {
                    RenriRa.Log( this.HiQnetAppNodeID,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                NodeBotSADest,
                                ex.ToString() );
                }

                if ( (int)stat != 0 )
                {
                    RenriRa.Log( this.HiQnetAppNodeID,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.MEDIUM,
                                DateTime.Now,
                                NodeBotSADest,
                                "BeginSend()=" + stat );
                }

                if ( iar == null || (int)stat != 0 )
                {
                    Router new_network = Router.GlobalNetwork;
                    if(new_network != null)
                    {
                        new_network.Sessions.RemoveSession( this.NodeBotNodeID );
                    }
                    this.NotifyCloseSANetNode( this );
                }
                return iar;
            }
            /// <summary>
            /// Shuts down both directions and begins an asynchronous disconnect with reuse off; it
            /// returns null when the socket is already disconnected or the disconnect could not
            /// start. A socket that is already disposed is ignored without logging.
            /// </summary>
            public IAsyncResult AsyncCloseSocket()
            {
                IAsyncResult iar = null;
                lock ( _hiQnetAppNodeBotSocket )
                {
                    if ( !_hiQnetAppNodeBotSocket.Connected )
                    {
                        return null;
                    }

                    try
                    {
                        _hiQnetAppNodeBotSocket.Shutdown( SocketShutdown.Both );
                    }
                    catch ( ObjectDisposedException )
                    {
                    }
                    catch ( Exception ex )
                    {
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    ex.ToString() );
                    }

                    try
                    {
                        iar = _hiQnetAppNodeBotSocket.BeginDisconnect( false,
                                                                        new AsyncCallback( OnCloseCompleted ),
                                                                        this );
                    }
                    catch ( ObjectDisposedException )
                    {
                    }
                    catch ( Exception ex )
                    {
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    ex.ToString() );
                    }
                }
                return iar;
            }

            /// <summary>
            /// Blocking variant used where the session must be gone before the caller continues,
            /// such as Stop and the route-sharing cleanup: shut down both directions, then close
            /// the socket.
            /// </summary>
            public void SyncCloseSocket()
            {
                lock ( _hiQnetAppNodeBotSocket )
                {
                    if ( !_hiQnetAppNodeBotSocket.Connected )
                    {
                        return;
                    }

                    try
                    {
                        _hiQnetAppNodeBotSocket.Shutdown( SocketShutdown.Both );
                    }
                    catch ( ObjectDisposedException )
                    {
                    }
                    catch ( Exception ex )
                    {
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    ex.ToString() );
                    }

                    try
                    {
                        _hiQnetAppNodeBotSocket.Close();
                    }
                    catch ( Exception ex )
                    {
                        RenriRa.Log( this.HiQnetAppNodeID,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.MEDIUM,
                                    DateTime.Now,
                                    NodeBotSADest,
                                    ex.ToString() );
                    }
                }
            }

            #endregion Methods

            #region Overrides

            /// <summary>
            /// Dump for logging; any exception is written into the text.
            /// </summary>
            public override string ToString()
            {
                StringBuilder log = new StringBuilder();

                try
                {
                    log.AppendLine( "  ===== NodeBotSADest =====" );
                    log.AppendLine( NodeBotSADest );
                    log.AppendLine( "  ===== _discoHeader =====" );
                    log.Append( _discoHeader.ToString() );
                    log.AppendLine( "  ===== _discoPayload =====" );
                    log.Append( _discoPayload.ToString() );
                }
                catch ( Exception ex )
                {
                    log.AppendLine( ex.ToString() );
                }
                return log.ToString();
            }

            #endregion Overrides

            #region Properties

            /// <summary>
            /// Application node ID taken from the discovery payload, the high half of the
            /// collection key.
            /// </summary>
            public ushort HiQnetAppNodeID
            {
                get { return _discoPayload.Node; }
            }

            public byte Cost
            {
                get { return _discoPayload.Cost; }
            }

            public GUID_BLOCK_TYPE Guid
            {
                get { return _discoPayload.Guid; }
            }

            public uint MaxMessageSize
            {
                get { return _discoPayload.MaxMessageSize; }
            }

            public byte NetworkID
            {
                get { return _discoPayload.NetworkID; }
            }

            public ushort KeepAlivePeriod
            {
                get { return _discoPayload.KeepAlivePeriod; }
            }

            public TCPIPNetworkInfo NetInfo
            {
                get { return _netInfo; }
            }

            /// <summary>
            /// Destination node of the discovery header, the node bot that the discovery was
            /// addressed to and the low half of the collection key.
            /// </summary>
            public ushort NodeBotNodeID
            {
                get { return _discoHeader.Dest.node; }
            }

            /// <summary>
            /// Time of the last complete frame, checked by KeepAliveTimer.
            /// </summary>
            public DateTime LastReceived
            {
                get { return _lastReceived; }
            }

            /// <summary>
            /// Label for log entries with both node IDs and the remote endpoint; a disposed socket
            /// drops the endpoint, and any other failure yields an empty label.
            /// </summary>
            private string NodeBotSADest
            {
                get
                {
                    string dest = String.Empty;
                    try
                    {
                        dest = "Node:" + this.NodeBotNodeID.ToString() + " SA:" +
                                this.HiQnetAppNodeID.ToString() + "[" + this.DestIPEndpoint + "]";
                    }
                    catch ( ObjectDisposedException )
                    {
                        dest = "Node:" + this.NodeBotNodeID.ToString() + " SA:" +
                                this.HiQnetAppNodeID.ToString();
                    }
                    catch ( Exception )
                    {
                        dest = String.Empty;
                    }
                    return dest;
                }
            }

            /// <summary>
            /// Remote IP endpoint text, or the socket's own ToString when the endpoint is not an
            /// IPEndPoint; any exception gives an empty string.
            /// </summary>
            private string DestIPEndpoint
            {
                get
                {
                    try
                    {
                        IPEndPoint destination = _hiQnetAppNodeBotSocket.RemoteEndPoint as IPEndPoint;
                        if ( destination != null )
                        {
                            return destination.ToString();
                        }
                        else
                        {
                            return _hiQnetAppNodeBotSocket.ToString();
                        }
                    }
                    catch
                    {
                        return string.Empty;
                    }
                }
            }
            #endregion Properties

            #endregion Public Interface
        }

        /// <summary>
        /// Pairs one of this protocol's broadcast discovery frames with a Set Address request that
        /// names a new node for it, so the change can be applied later on the announce timer
        /// thread.
        /// </summary>
        private class SetAddressData
        {
            #region Private fields

            private ushort _oldNodeID;
            private ushort _newNodeID;
            private IQFRAME _bcast;
            private M_IQDATA_DISCO _bcastPayload;
            private IQFRAME _setAddress;
            private M_IQDATA_SETADDRESS _setAddressPayload;

            #endregion Private fields

            #region Constructors

            public SetAddressData( ushort oldNodeID,
                                   ushort newNodeID,
                                   IQFRAME bcast,
                                   M_IQDATA_DISCO bcastPayload,
                                   IQFRAME setAddress,
                                   M_IQDATA_SETADDRESS setAddressPayload )
            {
                _oldNodeID = oldNodeID;
                _newNodeID = newNodeID;
                _bcast = bcast;
                _bcastPayload = bcastPayload;
                _setAddress = setAddress;
                _setAddressPayload = setAddressPayload;
            }

            #endregion Constructors

            #region Public methods

            /// <summary>
            /// Registers the new node with the HQLClient before releasing the old one, then
            /// rewrites the stored broadcast frame to the new node so later announcements use it.
            /// Attach and detach failures are logged and the rewrite still happens.
            /// </summary>
            public void PostSetAddressData( HQLClient hqlClient, HiQnetAppProtocol proto, IPEndPoint localEP )
            {
                int stat = hqlClient.AttachHiQnetListener( _setAddressPayload.Node, ( uint )localEP.Address.Address );
                if ( stat != S_OK )
                {
                    RenriRa.Log( _bcast.Header.Src.node,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.HIGH,
                                DateTime.Now,
                                "IQMSG_SETADDRESS",
                                "AttachHiQnetListener()=" + stat.ToString() );
                }

                stat = HiQnetAppProtocol._hqlClient.DetachHiQnetListener( _bcast.Header.Src.node );
                if ( stat != S_OK )
                {
                    RenriRa.Log( _bcast.Header.Src.node,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.HIGH,
                                DateTime.Now,
                                "IQMSG_SETADDRESS",
                                "DetachHiQnetListener()=" + stat.ToString() );
                }

                _bcast.Header.Src.node = _setAddressPayload.Node;
                _bcastPayload.Node = _setAddressPayload.Node;
                _bcastPayload.Twiddle();
                // The new payload is built from the parsed discovery fields only, so the
                // previously appended network block is dropped; AppendNetworkInfo then adds a
                // fresh one. The frame object is the one held in _broadcastDiscos, so the change
                // is visible there.
                _bcast.Payload = _bcastPayload.ToByteArray();
                proto.AppendNetworkInfo( _bcast );
            }

            #endregion Public methods
        }

        #endregion Structs and Enums

        #region Public members

        /// <summary>
        /// Signature shared by the keep-alive timer, session failures and route-sharing relays for
        /// ending a session.
        /// </summary>
        internal delegate void CloseSANetNodeHandler( SANetNode node );

        public delegate bool ConnectionActiveHandler( Protocol proto, ushort NodeId, ushort Cost, byte[] guid );

        public delegate void ConnectionInactiveHandler( Protocol proto, ushort NodeId );

        #endregion Public members

        #region Private fields

        /// <summary>
        /// Byte offsets in a discovery payload: AppendNetworkInfo reads the network ID at
        /// NETWORKID_IDX and writes into COST_IDX, and LAST_MACADDR_BYTE_IDX is the sixth MAC byte.
        /// </summary>
        const int COST_IDX = 2;
        const int LAST_MACADDR_BYTE_IDX = 5;
        const int NETWORKID_IDX = 27;
        private IPEndPoint _localEndpoint;
        private IPAddress _localSubnetMask;
        private IPAddress _localGateway;
        private bool _useDHCP;
        private bool _useHiQnetListener;
        /// <summary>
        /// Filled in Start from the matching interface and adjusted there so no two started
        /// instances report the same MAC.
        /// </summary>
        private byte[] _localMacAddr = new byte[6];
        private UDPListener _udpListener;
        private TCPListener _tcpListener;
        /// <summary>
        /// Sessions opened by remote applications over TCP, keyed by application ID and node-bot
        /// ID.
        /// </summary>
        private SANetNodeCollection _saNetNodes = new SANetNodeCollection();
        /// <summary>
        /// Sessions this instance opens to the loopback address to relay frames for another node
        /// bot; only used when route sharing is on.
        /// </summary>
        private SANetNodeCollection _routeSharingNodes = new SANetNodeCollection();
        private KeepAliveTimer _keepAliveTimer;
        /// <summary>
        /// Created with a 100 ms interval but only started in Start; the tick handler then switches
        /// between 1000 ms waits and 10 ms sends.
        /// </summary>
        private Timer _discoAnnounce = new Timer( 100 );
        /// <summary>
        /// The discovery frames announced in each cycle, and the index of the next one to send; an
        /// index at or past the end means the cycle is over.
        /// </summary>
        private IQFRAME[] _broadcastDiscos;
        private int _broadcastDiscoIDX;
        private bool _inDiscoAnnounce;
        /// <summary>
        /// Starts at 60 so the first tick after Start runs a full cycle right away rather than
        /// waiting a minute.
        /// </summary>
        private int _broadcastDiscoSecondCount = 60;
        private bool _shutdown;
        private long _frameReceivedCount;
        private long _frameSentCount;
        private Router.RefreshBroadcastDiscoHandler _refreshBroadcastDiscos;

        /// <summary>
        /// Unicast discovery queries waiting for replies; the timer takes one per tick.
        /// </summary>
        private Queue<IQFRAME> _unicastDisco = new Queue<IQFRAME>();
        private Queue<SetAddressData> _setAddressQ = new Queue<SetAddressData>();
        /// <summary>
        /// The query being answered in the current cycle and the IP address read from its network
        /// block; both are cleared when a cycle ends.
        /// </summary>
        private IQFRAME _currentUnicastDisco = null;
        private IPAddress _currentUnicastIP = null;
        /// <summary>
        /// Nonzero means a discovery arrived that calls for a fresh announcement; the timer reads
        /// and clears it at the start of a cycle to skip the one-minute wait.
        /// </summary>
        private long _rebroadcastDiscos = 0;
        private bool _routeSharing;
        private bool _bridging;

        /// <summary>
        /// Status codes compared with HQLClient results.
        /// </summary>
        private static readonly int S_FAIL = 1;
        private static readonly int S_OK = 0;

        // Since all HiQnetAppProtocol objects require an HQLClient object and only one process can connect to
        // the HQL at a time, store the HQLClient as a static member variable. When the last HiQnetAppProtocol
        // object is disposed of, dispose of the HQLClient as well (i.e. shut down the network).
        private static HQLClient _hqlClient = null;
        /// <summary>
        /// Number of instances built with the listener on that have not yet stopped; the client is
        /// disposed when Stop takes it to zero.
        /// </summary>
        private static int _hqlClientCount = 0;
        /// <summary>
        /// Started instances, used to replicate keep-alive and discovery frames between them and to
        /// keep MAC addresses apart; its lock also guards _replicatingDiscoKeepalive.
        /// </summary>
        private static List<HiQnetAppProtocol> _hiQnetApps = new List<HiQnetAppProtocol>();
        /// <summary>
        /// True while ReplicateToOtherHiQnetApps feeds frames into other instances' OutboundPut;
        /// those calls run on the same thread under the same lock, see true and do not replicate
        /// again.
        /// </summary>
        private static bool _replicatingDiscoKeepalive = false;
		/// <summary>
		/// Per node-bot bridging flags set through SetNodeBotBridging; a missing entry reads as
		/// false.
		/// </summary>
		private static Dictionary<ushort, bool> _isBridging = new Dictionary<ushort, bool>();

        #endregion Private fields

        #region Constructors

        /// <summary>
        /// The local endpoint uses port 3804. The first instance built with the listener on creates
        /// the shared client, and each such instance adds one to the count. Instances built without
        /// it still hand whatever shared client exists, possibly null, to their UDP and TCP
        /// listeners.
        /// </summary>
        public HiQnetAppProtocol(IPAddress localIP, bool useHiQnetListener, Router.RefreshBroadcastDiscoHandler refreshBroadcastDiscos, bool routeSharing, bool bridging)
        {
            _localEndpoint = new IPEndPoint(localIP, 3804);
            _routeSharing = routeSharing;
            _bridging = bridging;
            // Bridging implies route sharing.
            if (_bridging)
            {
                _routeSharing = true;
            }
            this.UseHiQnetListener = useHiQnetListener;
            if (this.UseHiQnetListener)
            {
                if (_hqlClient == null)
                {
                    _hqlClient = new HQLClient();
                    _hqlClient.HQLSocketError += new HQLSocketErrorHandler(_hqlClient_HQLSocketError);
                }
                _hqlClientCount++;
            }

            _refreshBroadcastDiscos = refreshBroadcastDiscos;
            _udpListener = new UDPListener( _hqlClient, _localEndpoint.Address, new SANetNode.IQFrameSentHandler( this.IQFrameSent ) );
            _tcpListener = new TCPListener( _hqlClient, _localEndpoint.Address, new TCPListener.HQLFrameReceivedHandler( this.HQLFrameReceived ) );
            _keepAliveTimer = new KeepAliveTimer( _saNetNodes, new CloseSANetNodeHandler( this.CloseSANetNode ) );
            // The handler is attached here, but the timer only runs once Start has loaded the
            // discovery frames.
            _discoAnnounce.Elapsed += new ElapsedEventHandler( _discoAnnounce_Elapsed );
        }

        #endregion Constructors

        #region Properties

        public bool UseHiQnetListener
        {
            get { return _useHiQnetListener; }
            private set { _useHiQnetListener = value; }
        }

        /// <summary>
        /// Interlocked.Add with 0 reads the 64-bit counter atomically, which a plain read of a long
        /// does not guarantee on 32-bit platforms.
        /// </summary>
        public long FrameReceivedCount
        {
            get { return Interlocked.Add( ref _frameReceivedCount, 0 ); }
            private set { Interlocked.Exchange( ref _frameReceivedCount, value ); }
        }

        public long FrameSentCount
        {
            get { return Interlocked.Add( ref _frameSentCount, 0 ); }
            private set { Interlocked.Exchange( ref _frameSentCount, value ); }
        }

        #endregion Properties

        #region private methods

        /// <summary>
        /// Hands HQLClient socket errors to IQTCP for reporting; the node ID it fills in is not
        /// used further here.
        /// </summary>
        private void _hqlClient_HQLSocketError( ref ErrorInfo errorInfo, ref FrameInfo frameInfo )
        {
            ushort nodeId = 0;
            IQTCP.ReportHQLSocketError( ref errorInfo, ref frameInfo, ref nodeId );
        }

        /// <summary>
        /// First stop for frames from the HQLClient. A unicast UDP discovery query is queued for a
        /// reply on the next announce tick and raises the rebroadcast counter, and it does not go
        /// on to InboundPut; everything else goes on to HQLFrameReceivedFrame.
        /// </summary>
        private void HQLFrameReceived( FrameInfo frameInfo, IQFRAME frame, Socket socket )
        {
            if ( this.IsUnicastUDPDiscoQuery( ref frameInfo, frame, socket ) )
            {
                lock ( _unicastDisco )
                {
                    _unicastDisco.Enqueue( frame );
                    Interlocked.Increment( ref _rebroadcastDiscos );
                }
                return;
            }
            this.HQLFrameReceivedFrame( frame, socket );
        }

        /// <summary>
        /// Shared inbound path for frames from the HQLClient and for frames read from TCP sessions,
        /// which come in with a null socket. It can create sessions, queue Set Address work and
        /// request rebroadcasts, then passes the frame on to InboundPut.
        /// </summary>
        private void HQLFrameReceivedFrame( IQFRAME frame, Socket socket )
        {
            // Broadcasts from a source with no session yet are dropped before counting or
            // InboundPut.
            if ( this.IsBroadcastFrameFromNodeBot( frame ) )
            {
                return;
            }

            this.FrameReceivedCount++;

            // A discovery with a socket between two real nodes (neither 0 nor 0xffff) opens a
            // session, replacing any existing one with the same key.
            if ( frame.Header.Method == 0 )	//Service: Hi-Q-Net; Method: Information
            {
                if ( socket != null )
                {
                    if ( ( ( frame.Header.Src.node != 0 )
                            && ( frame.Header.Src.node != 0xffff ) )
                        && ( ( frame.Header.Dest.node != 0 )
                            && ( frame.Header.Dest.node != 0xffff ) ) )
                    {
                        // Checked before AddSANetNode, because after the add the application
                        // always exists.
                        bool bExists = _saNetNodes.HiQnetAppExists( frame.Header.Src.node );

                        SANetNode hiQnetApp = new SANetNode( frame,
                                                             socket,
                                                             new SANetNode.IQFrameReceivedHandler( this.IQFrameReceived ),
                                                             new SANetNode.IQFrameSentHandler( this.IQFrameSent ),
                                                             this.CloseSANetNode );

                        _saNetNodes.AddSANetNode( hiQnetApp );

                        // A repeated guaranteed, non-INFO discovery from a known application is
                        // treated as new when the Router no longer has a route to it through this
                        // protocol, so ConnectionActive fires again and the route can be rebuilt.
                        if ( bExists
                            && ( IQMessaging.IsGUARANTEED( frame.Header.Flags ) && ( !IQMessaging.IsINFO( frame.Header.Flags ) ) ) )
                        {
                            Router new_network = Router.GlobalNetwork;
                            if ( new_network != null && !new_network.RouteExistsForProtocol( hiQnetApp.HiQnetAppNodeID, this ) )
                            {
                                RenriRa.Log( hiQnetApp.HiQnetAppNodeID,
                                            logType.EVENT,
                                            logCategory.COMM,
                                            logPriority.MEDIUM,
                                            DateTime.Now,
                                            "HQLFrameReceived",
                                            "Lost route to " + hiQnetApp.NetInfo.IPAddr.ToString() );
                                bExists = false;
                            }
                        }

                        if ( !bExists
                             && ( this.ConnectionActive != null ) )
                        {
                            // Cost is always passed as 1 here, whatever the discovery payload
                            // carries.
                            this.ConnectionActive( this, hiQnetApp.HiQnetAppNodeID, 1, hiQnetApp.Guid.Guid );
                        }
                    }
                }
                // This is what allows LHCs to find each other and permanent nodes.
                else if (
                  (frame.Header.Src.node != 0) &&
                  (frame.Header.Src.node != 0xffff) &&
                  (frame.Header.Dest.node == 0xffff) &&
                  !IQMessaging.IsINFO(frame.Header.Flags))
                {
                    // Without a socket, a broadcast discovery from a real node that is not an INFO
                    // reply starts the next announce cycle early.
                    Interlocked.Increment(ref _rebroadcastDiscos);
                }
            }
            else if ( frame.Header.Method == 6 )	//Service: Hi-Q-Net; Method: Set Address
            {
                // Set Address: the request's serial number is compared with the GUID in each
                // broadcast discovery. Only the first GUID match is acted on: if its node already
                // equals the requested node, or the listener is off, nothing is queued; otherwise
                // the change waits in _setAddressQ.
                M_IQDATA_SETADDRESS setAddress = new M_IQDATA_SETADDRESS();
                setAddress.FromByteArray( frame.Payload );
                setAddress.Twiddle();
                GUID_BLOCK_TYPE setAddressGuid = new GUID_BLOCK_TYPE( setAddress.SerialNumber );

                foreach ( IQFRAME bcast in _broadcastDiscos )
                {
                    M_IQDATA_DISCO discoPayload = new M_IQDATA_DISCO();
                    discoPayload.FromByteArray( bcast.Payload );
                    discoPayload.Twiddle();

                    if ( !discoPayload.Guid.Equals( setAddressGuid ) )
                    {
                        continue;
                    }
                    if ( discoPayload.Node == setAddress.Node
                         || !this.UseHiQnetListener )
                    {
                        break;
                    }

                    lock ( _setAddressQ )
                    {
                        SetAddressData data = new SetAddressData( discoPayload.Node,
                                                                    setAddress.Node,
                                                                    bcast,
                                                                    discoPayload,
                                                                    frame,
                                                                    setAddress );
                        _setAddressQ.Enqueue( data );
                    }
                    break;
                }
            }

            // Every frame that survived the broadcast filter reaches InboundPut here, Information
            // and Set Address frames included.
            this.InboundPut( frame );
        }

        /// <summary>
        /// True only for a frame with no socket that is a discovery request, neither INFO nor
        /// GUARANTEED, from a real source node to node 0 or 0xffff. Both IPs must be real, neither
        /// 0 nor all ones, and must differ; equal source and target IPs give false.
        /// </summary>
        private bool IsUnicastUDPDiscoQuery( ref FrameInfo frameInfo, IQFRAME frame, Socket socket )
        {
            if ( ( socket == null )
                                && ( frame.Header.Method == 0 )
                && ( !IQMessaging.IsINFO( frame.Header.Flags ) )
                && ( !IQMessaging.IsGUARANTEED( frame.Header.Flags ) )
                && ( frameInfo.nodeAddressSource != 0 )
                && ( frameInfo.nodeAddressSource != 0xffff ) )
            {
                if ( ( frameInfo.nodeAddressTarget == 0 )
                         || ( frameInfo.nodeAddressTarget == 0xffff ) )
                {
                    if ( ( frameInfo.ipAddressSource != 0 )
                                                 && ( frameInfo.ipAddressSource != 0xffffffff )
                                                 && ( frameInfo.ipAddressTarget != 0 )
                                                 && ( frameInfo.ipAddressTarget != 0xffffffff ) )
                    {
                        // If source & target IP are the same this was probably sent from
                        // a broadcast address instead of unicast.
                        return frameInfo.ipAddressSource != frameInfo.ipAddressTarget;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Identifies broadcasts from a source node that has no session here; those are dropped.
        /// Broadcasts from known applications and all non-broadcast frames pass.
        /// </summary>
        private bool IsBroadcastFrameFromNodeBot( IQFRAME frame )
        {
            if ( frame.Header.Dest.node != 0xffff )
            {
                return false;
            }
            if ( ( frame.Header.Src.node == 0 )
                || ( frame.Header.Src.node == 0xffff ) )
            {
                return false;
            }
            if ( _saNetNodes.HiQnetAppExists( frame.Header.Src.node ) )
            {
                // We don't need to add the node bot since we're already identified.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts frames whose bytes were fully sent, by TCP or by UDP.
        /// </summary>
        private void IQFrameSent( byte[] frame )
        {
            this.FrameSentCount++;
        }

        /// <summary>
        /// Handler for frames read from TCP sessions. With route sharing on a non-loopback instance
        /// that has exactly one session, a frame for a node bot other than that session's is
        /// relayed over a loopback session, which is opened on first use. All other frames are
        /// handled as local inbound traffic.
        /// </summary>
        private void IQFrameReceived( IQFRAME frame )
        {
            if (_routeSharing
                && (frame.Header.Dest.node != 0xffff)
                && (frame.Header.Dest.node != 0)
                && !_localEndpoint.Address.Equals(IPAddress.Loopback))
            {
                SANetNode[] items = _saNetNodes.GetItems();
                // If we're not the destination node bot:
                if (items.Length == 1 && items[0].NodeBotNodeID != frame.Header.Dest.node)
                {
                    // Looked up with the frame's source as application ID and its destination as
                    // node-bot ID, the same pair OpenRouteSharingBot uses when it builds the node
                    // from this frame.
                    SANetNode node = _routeSharingNodes.FetchSANetNode(frame.Header.Src.node, frame.Header.Dest.node);
                    if (node != null)
                    {
                        node.SendFrame(frame);
                    }
                    else
                    {
                        OpenRouteSharingBot(frame);
                    }
                    return;
                }
            }
			 HQLFrameReceivedFrame(frame, null);
        }

        /// <summary>
        /// Ends one session and removes it. With route sharing on, every loopback relay session is
        /// also closed and the relay collection emptied. ConnectionInactive fires only when no
        /// session for that application remains. Example: application 5 connected to bots 1 and 2;
        /// closing (5,1) leaves (5,2), so nothing is reported.
        /// </summary>
        private void CloseSANetNode( SANetNode node )
        {
            node.AsyncCloseSocket();
            _saNetNodes.RemoveSANetNode( node.HiQnetAppNodeID, node.NodeBotNodeID );
            
            if ( _routeSharing )
            {
                SANetNode[] items = _routeSharingNodes.GetItems();
                foreach ( SANetNode node2 in items )
                {
                    node2.SyncCloseSocket();
                }
                _routeSharingNodes.Clear();
            }
            // Only send notification when there are no more SA connections with this ID.
            if (!_saNetNodes.HiQnetAppExists(node.HiQnetAppNodeID))
            {
                NotifyRouterSAGone( node.HiQnetAppNodeID );
            }
        }

		/// <summary>
		/// Reports the application as gone on a thread-pool thread; the ushort travels boxed as the
		/// work-item state and is unboxed in the callback.
		/// </summary>
		private void NotifyRouterSAGone( ushort hiQnetAppNodeID )
        {
            if ( this.ConnectionInactive != null )
            {
                WaitCallback cb = new WaitCallback( x => { this.ConnectionInactive( this, (ushort)x ); } );

                ThreadPool.QueueUserWorkItem( cb, hiQnetAppNodeID );
            }
        }

        /// <summary>
        /// Sends through the single remote session; with zero or several sessions the frame is
        /// silently not sent.
        /// </summary>
        private void SendFrameThroughPublicNode( IQFRAME frame )
        {
            SANetNode[] items = _saNetNodes.GetItems();
            if ( items.Length == 1 )
            {
                items[0].SendFrame( frame );
            }
        }

        /// <summary>
        /// Frames coming back from a loopback relay session go out to the public side: guaranteed
        /// ones over TCP through the single session, others by UDP to that session's IP when its
        /// network info is known.
        /// </summary>
        private void RouteShareFrameReceived( IQFRAME frame )
        {
            if ( IQMessaging.IsGUARANTEED( frame.Header.Flags ) )
            {
                this.SendFrameThroughPublicNode( frame );
                return;
            }

            SANetNode[] items = _saNetNodes.GetItems();
            if ( items.Length == 1 && items[0].NetInfo != null )
            {
                _udpListener.SendUnicast( frame, items[0].NetInfo.IPAddr );
            }
        }

        /// <summary>
        /// Sent frames on relay sessions are not counted.
        /// </summary>
        private void RouteShareFrameSent( byte[] frame )
        {
        }

        /// <summary>
        /// Close handler for relay sessions; unlike CloseSANetNode it raises no ConnectionInactive
        /// event.
        /// </summary>
        private void CloseRouteShare( SANetNode node )
        {
            node.AsyncCloseSocket();
            _routeSharingNodes.RemoveSANetNode( node.HiQnetAppNodeID, node.NodeBotNodeID );
        }

        /// <summary>
        /// Opens a blocking TCP connection to the loopback address on port 3804 and wraps it in a
        /// session built from this frame, so the frame's header and payload supply the session's
        /// IDs. The frame itself is then written with a synchronous Send outside the session's
        /// queue. Connect failures propagate to the caller.
        /// </summary>
        private void OpenRouteSharingBot( IQFRAME frame )
        {
            Socket socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            socket.Connect( IPAddress.Loopback, 3804 );

            SANetNode node = new SANetNode( frame,
                                            socket,
                                            new SANetNode.IQFrameReceivedHandler( this.RouteShareFrameReceived ),
                                            new SANetNode.IQFrameSentHandler( this.RouteShareFrameSent ),
                                            new CloseSANetNodeHandler( this.CloseRouteShare ) );
            _routeSharingNodes.AddSANetNode( node );
            socket.Send( SANetNode.FrameToByteArray( frame ) );
        }

        /// <summary>
        /// Describes this instance's interface: network ID 7 gets an AVBNetworkInfo, any other ID a
        /// TCPIPNetworkInfo, both filled with the local address, mask, gateway, DHCP flag and the
        /// six MAC bytes.
        /// </summary>
        private TCPIPNetworkInfo MakeNetworkInfo( byte networkID )
        {
            TCPIPNetworkInfo netInfo = ( networkID == 7 ) ? new AVBNetworkInfo() : new TCPIPNetworkInfo();
            netInfo.IPAddr = _localEndpoint.Address;
            netInfo.SubnetMask = _localSubnetMask;
            netInfo.Gateway = _localGateway;
            netInfo.UseDHCP = _useDHCP;
            Buffer.BlockCopy( _localMacAddr, 0, netInfo.MacAddr, 0, 6 );
            return netInfo;
        }

        /// <summary>
        /// Adds this instance to the shared list once, so replication and MAC checks see it.
        /// </summary>
        private void AddHiQnetApp()
        {
            lock ( _hiQnetApps )
            {
                if ( !_hiQnetApps.Contains( this ) )
                {
                    _hiQnetApps.Add( this );
                }
            }
        }

        /// <summary>
        /// Called first in Stop so no more frames are replicated into a stopping instance.
        /// </summary>
        private void RemoveHiQnetApp()
        {
            lock ( _hiQnetApps )
            {
                _hiQnetApps.Remove( this );
            }
        }

        /// <summary>
        /// Puts this frame into every other started instance's OutboundPut, each receiving its own
        /// IQFRAME built from it. The flag stops those calls from replicating in turn; exceptions
        /// are swallowed and the flag is reset in finally.
        /// </summary>
        private void ReplicateToOtherHiQnetApps( IQFRAME frame )
        {
            lock ( _hiQnetApps )
            {
                try
                {
                    _replicatingDiscoKeepalive = true;
                    foreach ( HiQnetAppProtocol app in _hiQnetApps )
                    {
                        if ( !app.Equals( this ) )
                        {
                            app.OutboundPut( new IQFRAME( frame ) );
                        }
                    }
                }
                catch ( Exception )
                {
                }
                finally
                {
                    _replicatingDiscoKeepalive = false;
                }
            }
        }

        /// <summary>
        /// Announce timer tick, run under the instance lock. It applies pending Set Address changes
        /// and sends one broadcast discovery per 10 ms tick. A full cycle begins after about 60
        /// one-second ticks, or sooner when a rebroadcast was requested. The timer is stopped on
        /// entry and restarted with the next interval on each normal exit.
        /// </summary>
        private void _discoAnnounce_Elapsed( object sender, ElapsedEventArgs e )
        {
            lock ( this )
            {
                if ( _shutdown )
                {
                    return;
                }
                if ( !this.UseHiQnetListener || _hqlClient == null )
                {
                    return;
                }
                // Prevents a tick that gets into the lock from running while another announce pass
                // is still marked active.
                if ( _inDiscoAnnounce )
                {
                    return;
                }

                try
                {
                    _inDiscoAnnounce = true;
                    _discoAnnounce.Stop();

                    SetAddressData[] pendingSetAddresses;
                    lock ( _setAddressQ )
                    {
                        pendingSetAddresses = _setAddressQ.ToArray();
                        _setAddressQ.Clear();
                    }
                    // Set Address changes are applied before anything is sent on this tick, so
                    // this cycle already announces the new node IDs.
                    foreach ( SetAddressData data in pendingSetAddresses )
                    {
                        data.PostSetAddressData( _hqlClient, this, _localEndpoint );
                    }

                    // End of a cycle: reset the index, drop the current unicast target and wait in
                    // 1-second steps. With an empty discovery set this branch runs on every tick.
                    if ( _broadcastDiscoIDX >= _broadcastDiscos.Length )
                    {
                        _broadcastDiscoIDX = 0;
                        _currentUnicastIP = null;
                        _currentUnicastDisco = null;
                        _broadcastDiscoSecondCount = 0;
                        _discoAnnounce.Interval = 1000.0;
                        _discoAnnounce.Start();
                        return;
                    }

                    // Example: after a reset the counter is 0, and each idle tick raises it by
                    // one; the tick that raises it to 60 starts a new cycle, about 60 seconds
                    // after the last one. A pending rebroadcast sets it to 60 so this tick starts
                    // one.
                    if ( _broadcastDiscoIDX == 0 )
                    {
                        if ( Interlocked.Read( ref _rebroadcastDiscos ) > 0 )
                        {
                            Interlocked.Exchange( ref _rebroadcastDiscos, 0 );
                            _broadcastDiscoSecondCount = 60;
                        }
                        if ( ++_broadcastDiscoSecondCount < 60 )
                        {
                            _discoAnnounce.Interval = 1000.0;
                            _discoAnnounce.Start();
                            return;
                        }

                        // The Router callback supplies a fresh discovery set each cycle; each
                        // non-null frame gets this instance's network info appended and its source
                        // node registered with the client.
                        _broadcastDiscos = _refreshBroadcastDiscos( this );
                        foreach ( IQFRAME disco in _broadcastDiscos )
                        {
                            if ( disco != null )
                            {
                                this.AppendNetworkInfo( disco );
                                _hqlClient.AttachHiQnetListener( disco.Header.Src.node, ( uint )_localEndpoint.Address.Address );
                            }
                        }
                    }

                    // One discovery per tick: the index moves on, and the next tick comes 10 ms
                    // later.
                    IQFRAME bcast = _broadcastDiscos[_broadcastDiscoIDX++];
                    int stat = _udpListener.SendBroadcast( bcast );
                    if ( stat != S_OK )
                    {
                        RenriRa.Log( bcast.Header.Src.node,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.HIGH,
                                    DateTime.Now,
                                    "_discoAnnounce",
                                    "_udpListener.SendBroadcast()=" + stat.ToString() );
                    }

                    // Loopback route-sharing instances, and node bots marked as bridging, pass
                    // each announcement to the other started instances as well.
                    if ( ( _routeSharing && _localEndpoint.Address.Equals( IPAddress.Loopback ) )
                         || GetNodeBotBridging( bcast.Header.Src.node ) )
                    {
                        this.ReplicateToOtherHiQnetApps( bcast );
                    }

                    // Takes at most one queued query per tick. Its reply address is read from the
                    // network block after its discovery payload. It stays the target for the rest
                    // of the cycle, so the query receives a unicast copy of each remaining
                    // discovery until a newer query replaces it.
                    lock ( _unicastDisco )
                    {
                        if ( _unicastDisco.Count > 0 )
                        {
                            _currentUnicastDisco = _unicastDisco.Dequeue();
                            _currentUnicastIP = null;
                            if ( _currentUnicastDisco.Payload != null )
                            {
                                M_IQINFO_DISCO discoPayload = new M_IQINFO_DISCO();
                                discoPayload.FromByteArray( _currentUnicastDisco.Payload );
                                discoPayload.Twiddle();
                                byte[] payld = new byte[TCPIPNetworkInfo.Size];
                                Buffer.BlockCopy( _currentUnicastDisco.Payload, discoPayload.SizeOf(), payld, 0, (int)TCPIPNetworkInfo.Size );
                                TCPIPNetworkInfo netInfo = new TCPIPNetworkInfo( payld );
                                _currentUnicastIP = netInfo.IPAddr;
                            }
                        }
                    }

                    if ( _currentUnicastIP != null && _currentUnicastDisco != null )
                    {
                        Thread.Sleep( 1 );
                        // The destination is set on the stored frame object itself, after it has
                        // been broadcast, and the unicast copy goes to the query's source node.
                        bcast.Header.Dest.node = _currentUnicastDisco.Header.Src.node;
                        _udpListener.SendUnicast( bcast, _currentUnicastIP );
                    }

                    _discoAnnounce.Interval = 10.0;
                    _discoAnnounce.Start();
                }
                catch ( Exception ex )
                {
                    RenriRa.Log( 0,
                                logType.EVENT,
                                logCategory.COMM,
                                logPriority.HIGH,
                                DateTime.Now,
                                "_discoAnnounce_Elapsed",
                                ex.ToString() );
                }
                finally
                {
                    _inDiscoAnnounce = false;
                }
            }
        }

        #endregion private methods
        #region Public members

        /// <summary>
        /// Closes every session connected to the given node bot, whatever application owns it,
        /// working from a snapshot so removal during the loop is allowed.
        /// </summary>
        public void CloseSANetNode( ushort nodeBotNodeID )
        {
            SANetNode[] items = _saNetNodes.GetItems();

            foreach ( SANetNode node in items )
            {
                if ( node.NodeBotNodeID == nodeBotNodeID )
                {
                    CloseSANetNode( node );
                }
            }
        }

        public event ConnectionActiveHandler ConnectionActive;

        public event ConnectionInactiveHandler ConnectionInactive;

        /// <summary>
        /// Uses any session for the node; an unknown node yields a default GUID_BLOCK_TYPE.
        /// </summary>
        public override GUID_BLOCK_TYPE GetGuidForNode( ushort nodeAddress )
        {
            SANetNode node = _saNetNodes.FetchFirstSANetNodeForHiQnetApp( nodeAddress );
            if ( node == null )
            {
                return new GUID_BLOCK_TYPE();
            }
            else
            {
                return node.Guid;
            }
        }

        /// <summary>
        /// An unknown node reports 0xffff; a known one reports the maximum message size from its
        /// discovery.
        /// </summary>
        public override uint GetMaxPayload( ushort nodeAddress )
        {
            SANetNode node = _saNetNodes.FetchFirstSANetNodeForHiQnetApp( nodeAddress );
            if ( node == null )
            {
                return 0xffff;
            }
            else
            {
                return node.MaxMessageSize;
            }
        }

        /// <summary>
        /// An unknown node gets an empty TCPIPNetworkInfo; a known node returns its stored info,
        /// which is null when its discovery had no payload.
        /// </summary>
        public override INetInfo GetNetInfo( ushort nodeAddr )
        {
            SANetNode node = _saNetNodes.FetchFirstSANetNodeForHiQnetApp( nodeAddr );
            if ( node == null )
            {
                return new TCPIPNetworkInfo();
            }
            else
            {
                return node.NetInfo;
            }
        }

        public bool IsLoopback
        {
            get { return _localEndpoint.Address.Equals(IPAddress.Loopback); }
        }

        public override NETWORK_ID GetNetworkType()
        {
            return NETWORK_ID.TCPIP;
        }

        /// <summary>
        /// Outbound path. Frames marked doNotRoute are dropped. Network-info replies and
        /// discoveries are rewritten with this instance's interface data. Unicast frames between
        /// real nodes go to the matching session, and broadcasts go out by UDP. Frames with any
        /// other address pair are dropped.
        /// </summary>
        protected override void OutboundPut( IQFRAME frame )
        {
            if ( frame.doNotRoute )
            {
                return;
            }

            bool isLoopbackDisco = false;

            // For method 2 INFO frames, only the first interface entry is replaced, with this
            // instance's address, mask, gateway and MAC.
            if ( frame.Header.Method == 2 && IQMessaging.IsINFO( frame.Header.Flags ) )
            {
                M_IQINFO_GETNETWORKINFO networkInfoPayload = new M_IQINFO_GETNETWORKINFO();
                networkInfoPayload.FromByteArray( frame.Payload );
                networkInfoPayload.Twiddle();
                NetworkInfoInterfaceData interfaceData = networkInfoPayload.networkInfoInterfaces[0] as NetworkInfoInterfaceData;
                interfaceData.NetInfo = this.MakeNetworkInfo( interfaceData.NetworkID );
                networkInfoPayload.Twiddle();
                frame.Payload = networkInfoPayload.ToByteArray();
            }
            else if ( frame.Header.Method == 0 )	//Service: Hi-Q-Net; Method: Information
            {
                // Guaranteed unicast discoveries are also copied to the other started instances,
                // unless this call is itself one of those copies.
                if ( IQMessaging.IsGUARANTEED( frame.Header.Flags ) && frame.Header.Dest.node != 0xffff )
                {
                    lock ( _hiQnetApps )
                    {
                        if ( !_replicatingDiscoKeepalive )
                        {
                            this.ReplicateToOtherHiQnetApps( frame );
                        }
                    }
                }
                else if ( _routeSharing )
                {
                    // With route sharing, the network block after the discovery fields is read to
                    // see whether the frame describes the loopback address.
                    M_IQINFO_DISCO discoPayload = new M_IQINFO_DISCO();
                    if ( frame.Payload != null )
                    {
                        discoPayload.FromByteArray( frame.Payload );
                        discoPayload.Twiddle();
                        if ( discoPayload.SizeOf() < frame.Payload.Length )
                        {
                            byte[] payld = new byte[TCPIPNetworkInfo.Size];
                            Buffer.BlockCopy( frame.Payload, discoPayload.SizeOf(), payld, 0, (int)TCPIPNetworkInfo.Size );
                            TCPIPNetworkInfo netInfo = new TCPIPNetworkInfo( payld );
                            isLoopbackDisco = netInfo.IPAddr.Equals( IPAddress.Loopback );
                        }
                    }
                }

                // Discoveries get this instance's network block appended, except loopback
                // discoveries under route sharing, which keep the one they carry.
                if ( !_routeSharing || !isLoopbackDisco )
                {
                    this.AppendNetworkInfo( frame );
                }
            }

            if ( ( frame.Header.Src.node != 0 )
                 && ( frame.Header.Src.node != 0xffff )
                 && ( frame.Header.Dest.node != 0 )
                 && ( frame.Header.Dest.node != 0xffff ) )
            {
                bool viaRouteSharing = false;
                // Outbound frames travel from node bot to application, so the destination is the
                // application key and the source is the node-bot key, the reverse of how inbound
                // frames are matched.
                SANetNode node = _saNetNodes.FetchSANetNode( frame.Header.Dest.node, frame.Header.Src.node );
                if ( node == null
                     && _routeSharing
                     && !_localEndpoint.Address.Equals( IPAddress.Loopback ) )
                {
                    // Relay sessions are only searched on non-loopback instances with route
                    // sharing, and only when no direct session matched.
                    node = _routeSharingNodes.FetchSANetNode( frame.Header.Dest.node, frame.Header.Src.node );
                    viaRouteSharing = ( node != null );
                }

                if ( node != null )
                {
                    if ( viaRouteSharing )
                    {
                        if ( !_localEndpoint.Address.Equals( IPAddress.Loopback ) )
                        {
                            // Guaranteed frames use TCP, either the matching session or, for relay
                            // targets, the single public session; other frames go by UDP to the
                            // application's IP when known.
                            if ( IQMessaging.IsGUARANTEED( frame.Header.Flags ) )
                            {
                                this.SendFrameThroughPublicNode( frame );
                            }
                            else if ( node.NetInfo != null )
                            {
                                _udpListener.SendUnicast( frame, node.NetInfo.IPAddr );
                            }
                        }
                    }
                    else
                    {
                        if ( IQMessaging.IsGUARANTEED( frame.Header.Flags ) )
                        {
                            node.SendFrame( frame );
                        }
                        else if ( node.NetInfo != null )
                        {
                            _udpListener.SendUnicast( frame, node.NetInfo.IPAddr );
                        }
                    }
                }
            }
            else if ( frame.Header.Dest.node == 0xffff )
            {
                // A loopback discovery under route sharing without bridging goes only to the
                // single public session instead of onto the local broadcast.
                if ( _routeSharing && isLoopbackDisco && !_bridging )
                {
                    this.SendFrameThroughPublicNode( frame );
                    return;
                }
                _udpListener.SendBroadcast( frame );
            }
        }

        /// <summary>
        /// Turns keep-alive timeouts off or on for this instance's sessions.
        /// </summary>
        public override void SetDeviceNoOffline( bool enabled )
        {
            _keepAliveTimer.IgnoreTimeouts = enabled;
        }

        /// <summary>
        /// Loads the startup discovery frames, learns this interface's mask, gateway, MAC and DHCP
        /// setting, appends network info and registers each source node with the client, then
        /// starts the announce timer. It returns false without a listener or on the first failed
        /// registration, which also turns the listener off.
        /// </summary>
        public override bool Start( Hashtable startupParams )
        {
            lock ( this )
            {
                if ( !this.UseHiQnetListener || _hqlClient == null )
                {
                    return false;
                }

                // The Hashtable keys are ignored; its values become the discovery set in the
                // table's enumeration order.
                _broadcastDiscos = new IQFRAME[startupParams.Values.Count];
                startupParams.Values.CopyTo( _broadcastDiscos, 0 );

                foreach ( NetworkInfoInterfaceData interfaceData in Router.GetNetworkInterfaceData() )
                {
                    TCPIPNetworkInfo netInfo = interfaceData.NetInfo as TCPIPNetworkInfo;
                    if ( netInfo != null && _localEndpoint.Address.Equals( netInfo.IPAddr ) )
                    {
                        _localSubnetMask = netInfo.SubnetMask;
                        _localGateway = netInfo.Gateway;
                        if ( netInfo.MacAddr.Length >= 6 )
                        {
                            Buffer.BlockCopy( netInfo.MacAddr, 0, _localMacAddr, 0, 6 );
                            // This instance is not yet in the shared list, so it is only compared
                            // with other instances. Example: a MAC ending in 0x05 that another
                            // started instance already uses becomes 0x06, and one ending in 0xFF
                            // wraps to 0x00.
                            lock ( _hiQnetApps )
                            {
                                foreach ( HiQnetAppProtocol app in _hiQnetApps )
                                {
                                    if ( MacAddress.Equals( app._localMacAddr, _localMacAddr ) )
                                    {
                                        if ( _localMacAddr[LAST_MACADDR_BYTE_IDX] < 255 )
                                        {
                                            _localMacAddr[LAST_MACADDR_BYTE_IDX]++;
                                        }
                                        else
                                        {
                                            _localMacAddr[LAST_MACADDR_BYTE_IDX] = 0;
                                        }
                                    }
                                }
                            }
                        }
                        _useDHCP = netInfo.UseDHCP;
                        break;
                    }
                }

                foreach ( IQFRAME disco in _broadcastDiscos )
                {
                    this.AppendNetworkInfo( disco );
                }

                foreach ( IQFRAME disco in _broadcastDiscos )
                {
                    int stat = _hqlClient.AttachHiQnetListener( disco.Header.Src.node, ( uint )_localEndpoint.Address.Address );
                    if ( stat != S_OK )
                    {
                        RenriRa.Log( disco.Header.Src.node,
                                    logType.EVENT,
                                    logCategory.COMM,
                                    logPriority.HIGH,
                                    DateTime.Now,
                                    "HiQnetAppProtocol.Start()",
                                    "AttachHiQnetListener()=" + stat.ToString() );
                        // After a failed registration the timer stays stopped and the instance is
                        // not added to the shared list.
                        this.UseHiQnetListener = false;
                        return false;
                    }
                }

                _discoAnnounce.Start();
            }

            this.AddHiQnetApp();
            return true;
        }

        /// <summary>
        /// Reads the network ID at payload byte 27, copies the last MAC byte into payload byte 2,
        /// then replaces the payload with itself plus the serialized network info. Example: a
        /// 40-byte payload and an N-byte block give 40 + N bytes. Payloads of 27 bytes or fewer
        /// would throw.
        /// </summary>
        internal void AppendNetworkInfo( IQFRAME frame )
        {
            if ( frame.Payload == null )
            {
                return;
            }

            TCPIPNetworkInfo netInfo = this.MakeNetworkInfo( frame.Payload[NETWORKID_IDX] );
            byte[] netInfoBytes = netInfo.ToByteArray();
            frame.Payload[COST_IDX] = netInfo.MacAddr[LAST_MACADDR_BYTE_IDX];

            byte[] payld = new byte[frame.Payload.Length + netInfoBytes.Length];
            frame.Payload.CopyTo( payld, 0 );
            netInfoBytes.CopyTo( payld, frame.Payload.Length );
            frame.Payload = payld;
        }

        /// <summary>
        /// Leaves the shared list, stops both timers and the TCP listener, and synchronously closes
        /// all sessions, reporting each closed application once. It then unregisters the discovery
        /// nodes and disposes the shared client when this was its last user. It always returns
        /// true.
        /// </summary>
        public override bool Stop()
        {
            this.RemoveHiQnetApp();

            lock ( this )
            {
                _shutdown = true;
                _discoAnnounce.Stop();
                _discoAnnounce.Dispose();
                _keepAliveTimer.Dispose();
            }

            // Disposed outside the instance lock; the listener's Dispose takes its own lock and
            // waits for any frame it is delivering.
            _tcpListener.Dispose();

            lock ( this )
            {
                _refreshBroadcastDiscos = null;

                // Used as a set: several sessions for the same application collapse into one key.
                // Example: two sessions for application 9 give one ConnectionInactive call.
                Hashtable closedHiQnetApps = new Hashtable();
                foreach ( SANetNode node in _saNetNodes.GetItems() )
                {
                    node.SyncCloseSocket();
                    closedHiQnetApps[node.HiQnetAppNodeID] = null;
                }
                _saNetNodes.Clear();

                foreach ( SANetNode node in _routeSharingNodes.GetItems() )
                {
                    node.SyncCloseSocket();
                }
                _routeSharingNodes.Clear();

                foreach ( ushort hiQnetAppNodeID in closedHiQnetApps.Keys )
                {
                    this.NotifyRouterSAGone( hiQnetAppNodeID );
                }

                if ( this.UseHiQnetListener )
                {
                    foreach ( IQFRAME disco in _broadcastDiscos )
                    {
                        int stat = _hqlClient.DetachHiQnetListener( disco.Header.Src.node, ( uint )_localEndpoint.Address.Address );
                        if ( stat != S_OK )
                        {
                            RenriRa.Log( disco.Header.Src.node,
                                        logType.EVENT,
                                        logCategory.COMM,
                                        logPriority.HIGH,
                                        DateTime.Now,
                                        "HiQnetAppProtocol.Stop()",
                                        "DetachHiQnetListener()=" + stat.ToString() );
                            // The first failed unregister stops the loop, leaving any remaining
                            // nodes registered; the client count is still decremented.
                            break;
                        }
                    }

                    if ( --_hqlClientCount == 0 )
                    {
                        _hqlClient.Dispose();
                        _hqlClient = null;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Dump for logging that includes only method-0 discovery frames from the broadcast set;
        /// any exception is written into the text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder log = new StringBuilder();

            try
            {
                log.AppendLine( "===== _localEndpoint =====" );
                log.AppendLine( _localEndpoint.ToString() );
                log.AppendLine( "===== FrameReceivedCount =====" );
                log.AppendLine( this.FrameReceivedCount.ToString() );
                log.AppendLine( "===== FrameSentCount =====" );
                log.AppendLine( this.FrameSentCount.ToString() );

                log.Append( _saNetNodes.ToString() );

                log.AppendLine( "===== _broadcastDiscos =====" );
                foreach ( IQFRAME frame in _broadcastDiscos )
                {
                    if ( frame.Header.Method == 0 )
                    {
                        log.Append( frame.Header.ToString() );
                        M_IQDATA_DISCO payload = new M_IQDATA_DISCO();
                        payload.FromByteArray( frame.Payload );
                        payload.Twiddle();
                        log.Append( payload.ToString() );
                    }
                }
            }
            catch ( Exception ex )
            {
                log.AppendLine( ex.ToString() );
            }
            return log.ToString();
        }

        #endregion Public members

        #region static Methods
        /// <summary>
        /// Uses a temporary client of its own, released by the using block, rather than the shared
        /// one.
        /// </summary>
        internal static int ShowHiQnetListener()
        {
            using ( HQLClient hqlClient = new HQLClient() )
            {
                int stat = hqlClient.ShowStatisticsWindowLoadSim();
                return stat;
            }
        }

        // If a nodebot is bridging, it is acting as a public node.  That means all disco, keepalive, 
		// and announce messages should be kept local only.  This is so that devices outside coming 
		// into a bridging PC will only see the public node.
        public static bool GetNodeBotBridging(ushort nodeID)
        {
            // TryGetValue leaves false for an unknown node, so unregistered node bots are treated
            // as not bridging.
            lock (_isBridging)
            {
                bool result = false;
                _isBridging.TryGetValue(nodeID, out result);
                return result;
            }
        }

        /// <summary>
        /// Adds or overwrites the flag under the same lock the reader uses; it takes effect on the
        /// next announce tick.
        /// </summary>
        public static void SetNodeBotBridging(ushort nodeID, bool isBridging)
        {
            lock (_isBridging)
            {
                _isBridging[nodeID] = isBridging;
            }
        }

        #endregion static Methods
    }
}
