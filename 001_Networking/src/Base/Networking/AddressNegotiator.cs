/*
 * Picks a random node address and broadcasts it over UDP port 3804 on each chosen IPv4 interface,
 * drawing a new one whenever a peer answers that it is taken. NegotiateNodeAddress drives each
 * run. Initialize builds one MyUdpSocket per address. Replies arrive through asynchronous
 * ReceiveFrom callbacks or HQLClient events, and both paths end in AnswerDeviceNegotiation, which
 * also answers peers requesting our own address. The socket list is the lock guarding the shared
 * counters, candidate address and running flag. Terminate closes everything when
 * NegotiateNodeAddress leaves its try block, so NodeAddress is the lasting result.
 */
namespace TELTANEX.VALRIBEX.Networking
{
	using System;
    using System.Net;
	using System.Net.Sockets;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using TELTANEX.VALRIBEX.TeltaNexEventLog;

    public class AddressNegotiator
    {
        #region Types

        /// <summary>
        /// Result of a negotiation run. Success from NegotiateNodeAddress means NodeAddress holds
        /// the negotiated address; every other value names the step that failed.
        /// </summary>
        public enum AddressNegotiatorStatus
        {
            Success,
            InitNoNics,
            InitNoProperties,
            InitNoIPAddresses,
            InitAlreadyRunning,
            InitBindException,
            BeginReceiveFromException,
            UnhandledException,
            BadHiQnetMessage,
            SendToException,
            SocketErrorOccurred,
            HiQnetListenerError
        };

        /// <summary>
        /// Receives progress text giving the count of request messages still to send. It is raised
        /// from SendRequestAddress on the thread running NegotiateNodeAddress.
        /// </summary>
        public delegate void UpdateSplashScreenHandler(string statusText);

        /// <summary>
        /// IPv4 UDP socket that carries its own local endpoint and two ETHERNET_MTU_SIZE buffers.
        /// This lets the socket itself serve as the async state, with its buffers reused for every
        /// datagram. The endpoint is only stored here; binding happens in Initialize.
        /// </summary>
        private class MyUdpSocket : Socket
        {
            public MyUdpSocket(IPEndPoint endPoint)
                : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                _endPoint = endPoint;
            }

            public byte[] ReceiveBuffer
            {
                get
                {
                    return _receiveBuffer;
                }

                set
                {
                    _receiveBuffer = value;
                }
            }

            public byte[] SendBuffer
            {
                get
                {
                    return _sendBuffer;
                }

                set
                {
                    _sendBuffer = value;
                }
            }

            public bool IsAsyncReceiveOutstanding
            {
                get
                {
                    return _isAsyncReceiveOutstanding;
                }

                set
                {
                    _isAsyncReceiveOutstanding = value;
                }
            }

            public IPEndPoint MyEndPoint
            {
                get
                {
                    return _endPoint;
                }
            }

            private bool _isAsyncReceiveOutstanding = false;
            private IPEndPoint _endPoint; 
            /// <summary>
            /// Each datagram is written from index 0. The handlers clear the tail past the received
            /// length, so bytes left by a longer earlier datagram never reach the header parser.
            /// </summary>
            private byte[] _receiveBuffer = new byte[AddressNegotiator.ETHERNET_MTU_SIZE];
            private byte[] _sendBuffer = new byte[AddressNegotiator.ETHERNET_MTU_SIZE];
        }
        #endregion

        #region Constants

        /// <summary>
        /// Sizes both per-socket buffers. It is also the largest frame accepted on the listener
        /// path and the largest SendBroadcast will send.
        /// </summary>
        public const int ETHERNET_MTU_SIZE = 1526;
        public const ushort MIN_VALID_NODEADDR = 1;
        public const ushort MAX_VALID_NODEADDR = 65534;
        /// <summary>
        /// Destination node of every frame this class sends.
        /// </summary>
        public const ushort BROADCAST_NODEADDR = 65535;

        #endregion

        #region Constructors

        /// <summary>
        /// With useHiQnetListener true, sockets are never bound and all traffic goes through an
        /// HQLClient. Otherwise each socket binds port 3804 itself and receives with
        /// BeginReceiveFrom.
        /// </summary>
        public AddressNegotiator(bool useHiQnetListener)
        {
           _useHiQnetListener = useHiQnetListener; 
        }
        #endregion

        #region Properties

        /// <summary>
        /// Zero before the first negotiation. After a Success return it holds the candidate that
        /// lasted through the final three request rounds without an AddressUsed conflict.
        /// </summary>
        public ushort NodeAddress
        {
            get
            {
                return _nodeAddress;
            }
        }

        #endregion

        #region Events

        public event AddressNegotiator.UpdateSplashScreenHandler UpdateSplashScreen;

        #endregion

        #region Private Methods

        /// <summary>
        /// Resets per-run state and opens one MyUdpSocket for each IPv4 unicast address on the
        /// selected interfaces, adding three pending request messages per socket. It returns
        /// InitNoNics when no socket is kept, for example when every Bind fails because port 3804
        /// is in use.
        /// </summary>
        private AddressNegotiatorStatus Initialize()
        {
            if (_running)
            {
                return AddressNegotiatorStatus.InitAlreadyRunning;
            }
            _messageLeftToSendCount = 0;
            _nodeAddress = 0;
            _udpSockets = new System.Collections.ArrayList();
            _lastRequestSent = DateTime.MinValue;
            _running = false;

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (networkInterfaces == null || networkInterfaces.Length < 1)
            {
                return AddressNegotiatorStatus.InitNoNics;
            }

            if (_useHiQnetListener)
            {
                _hiQnetListener = new HQLClient();
                _hiQnetListener.HQLSocketError += new HQLSocketErrorHandler(_hiQnetListener_HQLSocketError);
                _hiQnetListener.ReceiveHiQnetFrame += new ReceiveHiQnetFrameHandler(_hiQnetListener_ReceiveHiQnetFrame);
            }

            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                // An interface qualifies if it is up or loopback, and its loopback-ness matches
                // LoopbackOnly. With LoopbackOnly true only loopback interfaces pass; with it
                // false only non-loopback interfaces that are up.
                if ((networkInterface.OperationalStatus == OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) &&
                    (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) == Router.NetworkPrefs.LoopbackOnly)
                {
                    IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();
                    if (ipInterfaceProperties == null)
                    {
                        // A single qualifying interface without IP properties ends initialization
                        // at once, even if sockets were already added for earlier interfaces.
                        return AddressNegotiatorStatus.InitNoProperties;
                    }
                    UnicastIPAddressInformationCollection unicastIpAddressInformation = ipInterfaceProperties.UnicastAddresses;

                    for (int i = 0; i < unicastIpAddressInformation.Count; i++)
                    {
                        IPAddress ipAddress = unicastIpAddressInformation[i].Address;
                        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // A loopback address is replaced by the configured LoopbackAddress
                            // before the endpoint is built.
                            if (IPAddress.IsLoopback(ipAddress))
                                ipAddress = IPAddress.Parse(Router.NetworkPrefs.LoopbackAddress);
                            IPEndPoint endPoint = new IPEndPoint(ipAddress, 3804);
                            Socket socket = new MyUdpSocket(endPoint);
                            socket.EnableBroadcast = true;

                            // In listener mode the socket stays unbound; its endpoint only
                            // identifies the interface to HQLClient calls and frame matching.
                            if (!_useHiQnetListener)
                            {
                                try
                                {
                                    socket.Bind(endPoint);
                                }
                                catch (Exception exception)
                                {
                                    RenriRa.Log(
                                        0,
                                        TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                                        logCategory.Configuration,
                                        logPriority.Normal,
                                        DateTime.Now,
                                        "AddressNegotiator",
                                        "Can't use port 3804, is another System Architect or London Architect running?\r\n" + "Bind(" + endPoint.ToString() + ")\r\n" + exception.ToString());
                                    // On a bind failure the address is logged and skipped. It
                                    // neither enters _udpSockets nor adds to the message count.
                                    continue;
                                }
                            }
                            _udpSockets.Add(socket);

                            // Each round sends once per socket and decrements once per send. With
                            // two sockets the count starts at 6 and reaches 0 after three rounds.
                            _messageLeftToSendCount += 3;
                        }
                    }
                }
            }
            _running = _udpSockets.Count > 0;
            return _running ? AddressNegotiatorStatus.Success : AddressNegotiatorStatus.InitNoNics;
        }

        /// <summary>
        /// Listener-mode receive path, run under the socket-list lock. It validates the raw frame
        /// and finds the socket whose endpoint and node address the frame targets. It then copies
        /// the frame into that socket's ReceiveBuffer and hands it to AnswerDeviceNegotiation.
        /// </summary>
        private void _hiQnetListener_ReceiveHiQnetFrame(ref FrameInfo frameInfo, ushort protocolInfoLength, IntPtr protocolInfo)
        {
            // The upper bound keeps Marshal.Copy inside the ETHERNET_MTU_SIZE receive buffer. A
            // frame shorter than a default header cannot hold a parseable header.
            if (frameInfo.frame == IntPtr.Zero || frameInfo.frameLength < IQNetHeader.HEADER_LEN_DEFAULT || frameInfo.frameLength > ETHERNET_MTU_SIZE)
            {
                return;
            }
            MyUdpSocket udpSocket = null;
            lock (_udpSockets)
            {
                bool socketFound = false;

                foreach (MyUdpSocket iterSocket in _udpSockets)
                {
                    if (IQTCP.IsFrameThisSAThisEndpoint(ref frameInfo, (uint)iterSocket.MyEndPoint.Address.Address, _nodeAddress))
                    {
                        udpSocket = iterSocket;
                        socketFound = true;
                        break;
                    }
                }
                if (!socketFound)
                {
                    return;
                }

                // When protocol info is supplied, a socket is built from it and closed straight
                // away; the reply below goes through the matched MyUdpSocket.
                if (protocolInfoLength > 0 && protocolInfo != IntPtr.Zero)
                {
                    Socket socket = IQTCP.MakeSocketFromProtoInfo(protocolInfoLength, protocolInfo);
                    if (socket != null)
                    {
                        socket.Close();
                    }
                }

                Marshal.Copy(frameInfo.frame, udpSocket.ReceiveBuffer, 0, frameInfo.frameLength);
                // Zeroes bytes past the frame so leftovers from a longer earlier frame are not
                // parsed.
                Array.Clear(udpSocket.ReceiveBuffer, frameInfo.frameLength, udpSocket.ReceiveBuffer.Length - frameInfo.frameLength);

                // The reply goes to the sender's IP on port 3804. Because the port is fixed,
                // listener frames always pass AnswerDeviceNegotiation's port check on requests.
                IPEndPoint ipEndPoint = new IPEndPoint(frameInfo.ipAddressSource, 3804);
                AnswerDeviceNegotiation(udpSocket, ipEndPoint);
            }
        }

        private void _hiQnetListener_HQLSocketError(ref ErrorInfo errorInfo, ref FrameInfo frameInfo)
        {
            // A local copy is passed by ref, so anything ReportHQLSocketError writes back never
            // changes _nodeAddress.
            ushort nodeAddress = _nodeAddress;
            IQTCP.ReportHQLSocketError(ref errorInfo, ref frameInfo, ref nodeAddress);
        }

        /// <summary>
        /// Ends a run: clears _running under the lock, closes every socket, disposes the listener
        /// and drops the list. Once the list is null, a second call returns at the first check.
        /// Receive callbacks completed by the closing sockets return early because _running is
        /// already false.
        /// </summary>
        private void Terminate()
        {
            if (_udpSockets == null)
            {
                return;
            }

            lock (_udpSockets)
            {
                _running = false;
                if (_udpSockets != null)
                {
                    foreach (Socket socket in _udpSockets)
                    {
                        try
                        {
                            socket.Close();
                        }
                        catch (Exception exception)
                        {
                            RenriRa.Log(
                                0,
                                TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                                logCategory.Configuration,
                                logPriority.Normal,
                                DateTime.Now,
                                "AddressNegotiator",
                                "Can't close port 3804\r\n" + exception.Message);
                        }
                    }
                }

                if (_useHiQnetListener && _hiQnetListener != null)
                {
                    _hiQnetListener.Dispose();
                    _hiQnetListener = null;
                }
                _udpSockets = null;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Blocks the caller until negotiation ends. It picks a candidate, starts receiving on
        /// every socket, then sends a request round about every two seconds until no messages are
        /// pending. A conflict found by AnswerDeviceNegotiation resets the count and changes the
        /// candidate, so the three rounds start over. Inside the try block, every exit passes
        /// through Terminate in finally.
        /// </summary>
        public AddressNegotiatorStatus NegotiateNodeAddress()
        {
            AddressNegotiatorStatus status = Initialize();
            if (status != AddressNegotiatorStatus.Success)
            {
                return status;
            }
            try
            {
                lock (_udpSockets)
                {
                    Random rnd = new Random();
                    // Random.Next excludes its upper bound, so the candidate lies between 1 and
                    // 65533 inclusive and is never 0.
                    _nodeAddress = (ushort)rnd.Next(MIN_VALID_NODEADDR, MAX_VALID_NODEADDR);

                    foreach (MyUdpSocket udpSocket in _udpSockets)
                    {
                        AddressNegotiatorStatus rv = AddressNegotiatorStatus.Success;
                        if (_useHiQnetListener)
                        {
                            uint ipAddressSource = (uint)udpSocket.MyEndPoint.Address.Address;
                            int ret = _hiQnetListener.AttachHiQnetListener(
                                _nodeAddress,
                                ipAddressSource);
                            // Any listener attach that does not return S_OK fails the run.
                            rv = ret == S_OK ? AddressNegotiatorStatus.Success : AddressNegotiatorStatus.HiQnetListenerError;
                        }
                        else
                        {
                            rv = AsyncReceiveFrom(udpSocket);
                        }
                        if (rv != AddressNegotiatorStatus.Success)
                        {
                            return rv;
                        }
                    }
                }

                AddressNegotiatorStatus status1 = SendRequestAddress();
                if (status1 != AddressNegotiatorStatus.Success)
                {
                    return status1;
                }

                // While we still have request messages to send, send them at regular intervals.
                for(;;)
                {
                    // Polls every 100 ms. The elapsed-time check below decides when the next round
                    // goes out.
                    System.Threading.Thread.Sleep(100);

                    lock(_udpSockets)
                    {
                        if (_messageLeftToSendCount < 1)
                        {
                            break;
                        }
                        // _running turns false when ReceiveCallback calls Terminate after a failed
                        // or empty receive.
                        if (!_running)
                        {
                            return AddressNegotiatorStatus.SocketErrorOccurred;
                        }
                    }
                    // Processes pending Windows messages on this thread so a UI such as the splash
                    // screen keeps updating while the loop blocks.
                    Application.DoEvents();

                    lock(_udpSockets)
                    {
                        // A nonzero _oldNodeAddress means a conflict produced a new candidate. The
                        // listener is attached under the new address on every endpoint before the
                        // old address is detached. Zero means nothing is pending, since candidates
                        // are never below 1.
                        if (_useHiQnetListener && _oldNodeAddress != 0)
                        {
                            ushort oldNodeAddress = _oldNodeAddress;
                            _oldNodeAddress = 0;
                            int ret;
                            foreach (MyUdpSocket udpSocket in _udpSockets)
                            {
                                uint ipAddressSource = (uint)udpSocket.MyEndPoint.Address.Address;
                                ret = _hiQnetListener.AttachHiQnetListener(
                                    _nodeAddress,
                                    ipAddressSource);
                                if (ret != S_OK)
                                {
                                    return AddressNegotiatorStatus.HiQnetListenerError;
                                }
                            }
                            ret = _hiQnetListener.DetachHiQnetListener(
                                oldNodeAddress);
                            if (ret != S_OK)
                            {
                                return AddressNegotiatorStatus.HiQnetListenerError;
                            }
                        }
                    }

                    // SendAddressUsed also updates _lastRequestSent, so answering a peer pushes
                    // the next request round back.
                    if (_lastRequestSent.AddSeconds(2) < DateTime.Now)
                    {
                        AddressNegotiatorStatus status3 = SendRequestAddress();
                        if (status3 != AddressNegotiatorStatus.Success)
                        {
                            return status3;
                        }
                    }
                }

            }
            catch (Exception exception)
            {
                RenriRa.Log(
                    0,
                    TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                    logCategory.Configuration,
                    logPriority.Normal,
                    DateTime.Now,
                    "NegotiateNodeAddress",
                    "Unable to negotiate a device address.\r\n" + exception.ToString());
                return AddressNegotiatorStatus.UnhandledException;
            }
            finally
            {
                Terminate();
            }
            return AddressNegotiatorStatus.Success;
        }

        /// <summary>
        /// Starts one asynchronous receive into the socket's ReceiveBuffer, with the socket as
        /// state. ReceiveCallback completes it and calls this again to keep a receive pending. A
        /// thrown exception or a null result is logged and returned as BeginReceiveFromException.
        /// </summary>
        private AddressNegotiatorStatus AsyncReceiveFrom(MyUdpSocket udpSocket)
        {
            IAsyncResult iAsyncResult = null;
            EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

            try
            {
                iAsyncResult = udpSocket.BeginReceiveFrom(
                    udpSocket.ReceiveBuffer,
                    0,
                    udpSocket.ReceiveBuffer.Length,
                    SocketFlags.None,
                    ref endPoint,
                    ReceiveCallback,
                    udpSocket);
            }
            catch (Exception exception)
            {
                RenriRa.Log(
                    0,
                    TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                    logCategory.Configuration,
                    logPriority.Normal,
                    DateTime.Now,
                    "NegotiateNodeAddress",
                    "BeginReceiveFrom() failed.\r\n" + exception.Message);
                return AddressNegotiatorStatus.BeginReceiveFromException;
            }
            if (iAsyncResult == null)
            {
                RenriRa.Log(
                    0,
                    TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                    logCategory.Configuration,
                    logPriority.Normal,
                    DateTime.Now,
                    "NegotiateNodeAddress",
                    "BeginReceiveFrom() failed.");
                return AddressNegotiatorStatus.BeginReceiveFromException;
            }
            return AddressNegotiatorStatus.Success;
        }

        /// <summary>
        /// Sends one request round: a method-4 frame on each socket, addressed to
        /// BROADCAST_NODEADDR from node 0, with the candidate in its payload. Each successful send
        /// decrements _messageLeftToSendCount and reports the remainder through UpdateSplashScreen.
        /// A failed send returns at once, so later sockets get nothing in that round.
        /// </summary>
        private AddressNegotiatorStatus SendRequestAddress()
        {
            lock (_udpSockets)
            {
                foreach (MyUdpSocket udpSocket in _udpSockets)
                {
                    IQFRAME frame = IQMessaging.CreateFrame(
                        4, 
                        new IQNetAddress(BROADCAST_NODEADDR), 
                        new IQNetAddress((ushort)0), 
                        0);
                    frame.Header.HopCount = 5;
                    M_IQDATA_REQUESTADDRESS msg = new M_IQDATA_REQUESTADDRESS();

                    msg.Address = _nodeAddress;
                    // Matches the Twiddle applied after FromByteArray when AnswerDeviceNegotiation
                    // reads a request.
                    msg.Twiddle();

                    frame.Payload = msg.ToByteArray();

                    AddressNegotiatorStatus status = SendBroadcast(udpSocket, frame);

                    if (status != AddressNegotiatorStatus.Success)
                    {
                        return status;
                    }
                    _messageLeftToSendCount--;

                    if (UpdateSplashScreen != null)
                    {
                        UpdateSplashScreen.Invoke("Address Negotiation.  Messages left=" + _messageLeftToSendCount + "...");
                    }
                }
                _lastRequestSent = DateTime.Now;
            }
            return AddressNegotiatorStatus.Success;
        }

        /// <summary>
        /// Announces that the candidate is taken by sending, on each socket, a method-5 frame with
        /// no payload whose source is our address. AnswerDeviceNegotiation treats such a frame as a
        /// conflict when its source equals its own candidate.
        /// </summary>
        private AddressNegotiatorStatus SendAddressUsed()
        {
             lock(_udpSockets)
             {
                foreach (MyUdpSocket udpSocket in _udpSockets)
                {
                    IQFRAME frame = IQMessaging.CreateFrame(
                        5, 
                        new IQNetAddress(BROADCAST_NODEADDR), 
                        new IQNetAddress(_nodeAddress), 
                        0);
                    frame.Header.HopCount = 5;
                    frame.Payload = null;
                    AddressNegotiatorStatus status = SendBroadcast(udpSocket, frame);

                    if (status != AddressNegotiatorStatus.Success)
                    {
                        return status;
                    }
                }
                _lastRequestSent = DateTime.Now;
            }
            return AddressNegotiatorStatus.Success;
        }

        /// <summary>
        /// Copies header and payload into the socket's SendBuffer and sends exactly that many
        /// bytes. It sends either through the listener or by SendTo to the configured broadcast
        /// address on port 3804. Frames are rejected as BadHiQnetMessage when header plus payload
        /// differs from TotalPacketLength or exceeds the buffer. For example, a 10-byte header with
        /// 6 payload bytes must declare 16.
        /// </summary>
        private AddressNegotiatorStatus SendBroadcast(MyUdpSocket udpSocket, IQFRAME frame)
        {
            int wholeFrameLen = frame.Header.HeaderLen;
            if (frame.Payload != null)
            {
                wholeFrameLen += frame.Payload.Length;
            }
            if (wholeFrameLen != (int)frame.Header.TotalPacketLength)
            {
                return AddressNegotiatorStatus.BadHiQnetMessage;
            }
            if (wholeFrameLen > udpSocket.SendBuffer.Length)
            {
                return AddressNegotiatorStatus.BadHiQnetMessage;
            }

            Buffer.BlockCopy(frame.Header.ToByteArray(), 0, udpSocket.SendBuffer, 0, (int)frame.Header.HeaderLen);
            if (frame.Payload != null)
            {
                Buffer.BlockCopy(frame.Payload, 0, udpSocket.SendBuffer, (int)frame.Header.HeaderLen, frame.Payload.Length);
            }
            
            if (_useHiQnetListener)
            {
                int ret = IQTCP.ListenerSendBroadcastUDP(
                    "AddressNegotiator.SendBroadcast",
                    udpSocket.SendBuffer,
                    wholeFrameLen,
                    _hiQnetListener,
                    (uint)udpSocket.MyEndPoint.Address.Address,
                    _nodeAddress);
                if (ret != S_OK)
                {
                    return AddressNegotiatorStatus.HiQnetListenerError;
                }
            } 
            else
            {
                IPEndPoint hostEndPoint = new IPEndPoint(IPAddress.Parse(Router.NetworkPrefs.BroadcastAddress), 3804);

                int count = 0;
                try
                {
                    count = udpSocket.SendTo(udpSocket.SendBuffer, wholeFrameLen, SocketFlags.None, hostEndPoint);
                }
                catch (Exception exception)
                {
                    RenriRa.Log(
                        0,
                        TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                        logCategory.Configuration,
                        logPriority.Normal,
                        DateTime.Now,
                        "NegotiateNodeAddress",
                        "SendTo(" + frame.Header.Method + ") failed.\r\n" + exception.Message);
                    return AddressNegotiatorStatus.SendToException;
                }
                // A short send is treated as failure, like an exception.
                if (count != wholeFrameLen)
                {
                    RenriRa.Log(
                        0,
                        TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                        logCategory.Configuration,
                        logPriority.Normal,
                        DateTime.Now,
                        "NegotiateNodeAddress",
                        "SendTo(" + frame.Header.Method + ") failed.");
                    return AddressNegotiatorStatus.SendToException;
                }
            }
            return AddressNegotiatorStatus.Success;
        }

        /// <summary>
        /// Completes a BeginReceiveFrom, passes the datagram to AnswerDeviceNegotiation, and
        /// re-arms the receive while running. Zero bytes, which is also the result when
        /// EndReceiveFrom throws, ends the whole run through Terminate, not just this socket.
        /// </summary>
        private void ReceiveCallback(IAsyncResult iar)
        {
            // Terminate closing the sockets completes pending receives; this check returns before
            // EndReceiveFrom is called on them.
            if (!_running || _udpSockets == null)
            {
                return;
            }

            MyUdpSocket udpSocket = (MyUdpSocket)iar.AsyncState;

            EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
            int nBytesReceived = 0;
            try
            {
                nBytesReceived = udpSocket.EndReceiveFrom(iar, ref endPoint);
            }
            catch (Exception exception)
            {
                // Logs only while running; errors caused by Terminate closing the socket are not
                // logged.
                if (_running)
                {
                    RenriRa.Log(
                        0,
                        TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                        logCategory.Configuration,
                        logPriority.Normal,
                        DateTime.Now,
                        "ReceiveCallback",
                        "EndReceiveFrom() failed.\r\n" + exception.Message);
                }
            }
            if (nBytesReceived == 0)
            {
                Terminate();
                return;
            }
            Array.Clear(udpSocket.ReceiveBuffer, nBytesReceived, udpSocket.ReceiveBuffer.Length - nBytesReceived);

            AnswerDeviceNegotiation(udpSocket, endPoint);
            if (_running && !_useHiQnetListener)
            {
                AsyncReceiveFrom(udpSocket);
            }
        }

        /// <summary>
        /// Parses the frame in the socket's ReceiveBuffer and acts on two methods. A method-5 frame
        /// whose source equals our candidate makes it draw a new candidate and restart the rounds.
        /// A method-4 frame carrying our candidate is answered with SendAddressUsed. It runs under
        /// the socket-list lock, so its changes to the count and address do not interleave with a
        /// send round.
        /// </summary>
        private void AnswerDeviceNegotiation(MyUdpSocket udpSocket, EndPoint remoteEP)
        {
            lock (_udpSockets)
            {
                if (!_running)
                {
                    return;
                }

                try
                {
                    // Make sure request is not from a local network interface
                    foreach (MyUdpSocket uSocket in _udpSockets)
                    {
                        // This also drops our own broadcasts when they are received back.
                        if (uSocket.MyEndPoint.Address.Equals((remoteEP as IPEndPoint).Address))
                        {
                            return;
                        }
                    }

                    // An unparseable header gets an error reply to the sender and no further
                    // handling.
                    if (!IQNetHeader.IsHeaderParseable(udpSocket.ReceiveBuffer))
                    {
                        IQMessaging.SendErrorMessageHeaderBad(udpSocket.ReceiveBuffer, new PhyAddress(remoteEP as IPEndPoint), null);
                        return;
                    }

                    IQFRAME frame = new IQFRAME();

                    frame.Header = new IQNetHeader(udpSocket.ReceiveBuffer);
                    uint headerLen = frame.Header.HeaderLen;
                    // Byte 1 of the raw buffer must repeat the parsed header length, and the total
                    // length must lie between the header length and the buffer size. This keeps
                    // the payload copy below inside ReceiveBuffer.
                    if (headerLen != udpSocket.ReceiveBuffer[1] ||
                        frame.Header.TotalPacketLength < headerLen ||
                        frame.Header.TotalPacketLength > udpSocket.ReceiveBuffer.Length)
                    {
                        RenriRa.Log(
                            0,
                            TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                            logCategory.Configuration,
                            logPriority.Normal,
                            DateTime.Now,
                            "ReceiveCallback",
                            "Bad message format from Device.");
                    }
                    else
                    {
                        uint payloadLen = frame.Header.TotalPacketLength - frame.Header.HeaderLen;
                        if (payloadLen > 0)
                        {
                            byte[] payload = new byte[payloadLen];
                            Buffer.BlockCopy(udpSocket.ReceiveBuffer, (int)frame.Header.HeaderLen, payload, 0, (int)payloadLen);
                            frame.Payload = payload;
                        }

                        // Another node owns our candidate. The count goes back to three per
                        // socket, and addresses are drawn until one differs from the old
                        // candidate. Setting _oldNodeAddress lets the main loop move the listener
                        // to the new address.
                        if (frame.Header.Method == 5 &&
                            frame.Header.Src.node == _nodeAddress)
                        {
                            _messageLeftToSendCount = 3 * _udpSockets.Count; // restart negotiation
                            Random rnd = new Random();
                            _oldNodeAddress = _nodeAddress;
                            while (_oldNodeAddress == _nodeAddress)
                            {
                                _nodeAddress = (ushort)rnd.Next(AddressNegotiator.MIN_VALID_NODEADDR, AddressNegotiator.MAX_VALID_NODEADDR);
                            }
                        }
                        else if (frame.Header.Method == 4)
                        {
                            // Initialize does not reset this counter, so on one instance only the
                            // first three requests reach the address check. Requests from any port
                            // other than 3804 are ignored.
                            _receivedRequestAddressCount++;
                            if (_receivedRequestAddressCount > 3 ||
                                remoteEP is IPEndPoint && (remoteEP as IPEndPoint).Port != 3804)
                            {
                                return;
                            }
                            M_IQDATA_REQUESTADDRESS msg = new M_IQDATA_REQUESTADDRESS();
                            msg.FromByteArray(frame.Payload);
                            msg.Twiddle();

                            // A peer asking for the address we currently hold gets an AddressUsed
                            // broadcast on every socket.
                            if (msg.Address == _nodeAddress)
                            {
                                SendAddressUsed();
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    RenriRa.Log(
                        0, 
                        TELTANEX_EVENT_LOG_CONSTANTS.TELTANEX_VIA_ETHERNET,
                        logCategory.Configuration,
                        logPriority.Normal,
                        DateTime.Now,
                        "ReceiveCallback",
                        "Bad message format from Device.\r\n" + exception.Message );
                }
            }
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// Request messages still to send. Initialize sets it to three per socket and a conflict
        /// restores that value, so negotiation ends only after three rounds following the last
        /// conflict.
        /// </summary>
        private int _messageLeftToSendCount = 3;
        private int _receivedRequestAddressCount;
        /// <summary>
        /// Time of the last send round, which the main loop uses to space rounds two seconds apart.
        /// It is DateTime.MinValue before the first send.
        /// </summary>
        private DateTime _lastRequestSent = DateTime.MinValue;
        private ushort _nodeAddress;
        /// <summary>
        /// Candidate replaced after a conflict, waiting for the main loop to detach it from the
        /// listener; 0 when nothing is pending.
        /// </summary>
        private ushort _oldNodeAddress;
        /// <summary>
        /// Open sockets of the current run, and the lock object shared by the main loop, send
        /// methods and receive handlers. It is null before the first run and after Terminate.
        /// </summary>
        private System.Collections.ArrayList _udpSockets;
        /// <summary>
        /// Set true by Initialize only when at least one socket was kept, and cleared by Terminate.
        /// Receive handlers check it before acting.
        /// </summary>
        private bool _running;

        #region HiQnet Listener Use
        /// <summary>
        /// Value the HQLClient and IQTCP calls must return for success.
        /// </summary>
        private readonly int S_OK = 0;
        private bool _useHiQnetListener;
        private HQLClient _hiQnetListener;

        #endregion

        #endregion 
    }
}
