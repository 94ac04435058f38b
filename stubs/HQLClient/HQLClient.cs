// Stand-in for the client of the HiQnet Listener (HQL), the Windows service that lets several HiQnet programs share port 3804.
// Here the listener runs inside this process: each client attaches node addresses on a local IP address; for each such address
// the listener holds the HiQnet UDP socket and TCP port (3804) there. A frame sent through one client reaches every other client
// in this process with a listener attached, and goes out on UDP to its target address (a broadcast to the network preferences'
// BroadcastAddress). What arrives on UDP, and every frame that arrives on a TCP connection to the port, is handed to the clients
// whose listener matches the frame's destination, which then pick the frames meant for them. The accepted TCP connections stay
// with the listener (Mono cannot rebuild a connected socket with its remote end from its duplicated handle).
// Compiled into the library (it uses the library's FrameInfo, ErrorInfo and handler types).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace TELTANEX.VALRIBEX.Networking
{
    public class HQLClient : IHiQnetListenerClient, IDisposable
    {
        const int S_OK = 0;
        const int S_FAIL = 1;
        const int HEADER_PRE_LEN = 6;

        static readonly List<HQLClient> _clients = new List<HQLClient>();
        static readonly Dictionary<uint, Endpoint> _endpoints = new Dictionary<uint, Endpoint>();
        readonly List<KeyValuePair<ushort, uint>> _listeners = new List<KeyValuePair<ushort, uint>>();

        public event ReceiveHiQnetFrameHandler ReceiveHiQnetFrame;
        public event HQLSocketErrorHandler HQLSocketError;

        public HQLClient()
        {
            lock (_clients)
                _clients.Add(this);
        }

        public int AttachHiQnetListener(ushort nodeAddress, uint ipAddress)
        {
            lock (_clients)
            {
                if (!_endpoints.ContainsKey(ipAddress))
                {
                    try
                    {
                        _endpoints.Add(ipAddress, new Endpoint(ipAddress));
                    }
                    catch (SocketException)
                    {
                        return S_FAIL;
                    }
                }
                _listeners.Add(new KeyValuePair<ushort, uint>(nodeAddress, ipAddress));
            }
            return S_OK;
        }

        public int DetachHiQnetListener(ushort nodeAddress, uint ipAddress)
        {
            lock (_clients)
            {
                _listeners.RemoveAll(l => l.Key == nodeAddress && l.Value == ipAddress);
                CloseUnusedEndpoints();
            }
            return S_OK;
        }

        public int DetachHiQnetListener(ushort nodeAddress)
        {
            lock (_clients)
            {
                _listeners.RemoveAll(l => l.Key == nodeAddress);
                CloseUnusedEndpoints();
            }
            return S_OK;
        }

        public int SendHiQnetFrame(ref FrameInfo frameInfo)
        {
            if (frameInfo.frame == IntPtr.Zero || frameInfo.frameLength <= 0)
                return S_FAIL;
            byte[] frame = new byte[frameInfo.frameLength];
            Marshal.Copy(frameInfo.frame, frame, 0, frame.Length);
            FrameInfo sent = frameInfo;

            List<HQLClient> receivers;
            Endpoint from;
            lock (_clients)
            {
                receivers = _clients.FindAll(c => c != this && c._listeners.Count > 0);
                _endpoints.TryGetValue(frameInfo.ipAddressSource, out from);
            }
            foreach (HQLClient receiver in receivers)
                ThreadPool.QueueUserWorkItem(delegate { receiver.Deliver(sent, frame); });

            if (from == null)
                return S_OK;
            IPAddress target = frameInfo.ipAddressTarget == 0xffffffff
                ? IPAddress.Parse(Router.NetworkPrefs.BroadcastAddress) : new IPAddress((long)frameInfo.ipAddressTarget);
            try
            {
                from.Udp.Send(frame, frame.Length, new IPEndPoint(target, HiQnetPorts.HIQNET_LISTEN_TCP));
            }
            catch (SocketException e)
            {
                ReportError(sent, e);
                return S_FAIL;
            }
            return S_OK;
        }

        // Hands a copy of the frame to this client's handlers, as the listener does from its own thread.
        void Deliver(FrameInfo frameInfo, byte[] frame)
        {
            ReceiveHiQnetFrameHandler handler = ReceiveHiQnetFrame;
            if (handler == null)
                return;
            frameInfo.frame = Marshal.AllocHGlobal(frame.Length);
            try
            {
                Marshal.Copy(frame, 0, frameInfo.frame, frame.Length);
                handler(ref frameInfo, 0, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(frameInfo.frame);
            }
        }

        // Tells the client's handlers that the listener's socket failed, with the frame it was sending.
        void ReportError(FrameInfo frameInfo, SocketException e)
        {
            HQLSocketErrorHandler handler = HQLSocketError;
            if (handler == null)
                return;
            ErrorInfo error = new ErrorInfo();
            error.status = S_FAIL;
            error.socketErrorCode = e.ErrorCode;
            error.errorMessage = Marshal.StringToHGlobalUni("SendHiQnetFrame failed");
            error.socketErrorMessage = Marshal.StringToHGlobalUni(e.Message);
            try
            {
                handler(ref error, ref frameInfo);
            }
            finally
            {
                Marshal.FreeHGlobal(error.errorMessage);
                Marshal.FreeHGlobal(error.socketErrorMessage);
            }
        }

        // A frame that came in from the network at a local address: to each client whose listener there takes its destination.
        // A datagram from one of this listener's own sockets was sent from this process, whose clients had it already.
        static void Arrived(byte[] frame, IPEndPoint sender, uint localAddress, bool datagram)
        {
            if (frame.Length < 14)
                return;
            FrameInfo info = new FrameInfo();
            info.frameLength = frame.Length;
            info.ipAddressSource = (uint)sender.Address.Address;
            info.ipAddressTarget = localAddress;
            info.nodeAddressSource = (ushort)(frame[6] << 8 | frame[7]);
            info.nodeAddressTarget = (ushort)(frame[12] << 8 | frame[13]);
            List<HQLClient> receivers;
            lock (_clients)
            {
                if (datagram && _endpoints.ContainsKey(info.ipAddressSource))
                    return;
                receivers = _clients.FindAll(c => c._listeners.Exists(l => l.Value == localAddress
                    && (info.nodeAddressTarget == 0xffff || l.Key == info.nodeAddressTarget)));
            }
            foreach (HQLClient receiver in receivers)
                receiver.Deliver(info, frame);
        }

        static void CloseUnusedEndpoints()
        {
            foreach (uint ip in new List<uint>(_endpoints.Keys))
            {
                if (!_clients.Exists(c => c._listeners.Exists(l => l.Value == ip)))
                {
                    _endpoints[ip].Close();
                    _endpoints.Remove(ip);
                }
            }
        }

        public int ShowStatisticsWindow(bool visible)
        {
            return S_OK;
        }

        public int ShowStatisticsWindowLoadSim()
        {
            return S_OK;
        }

        public void Dispose()
        {
            lock (_clients)
            {
                _listeners.Clear();
                _clients.Remove(this);
                CloseUnusedEndpoints();
            }
        }

        /// <summary>
        /// The listener's HiQnet UDP socket and TCP port on one local address.
        /// </summary>
        class Endpoint
        {
            public readonly UdpClient Udp;
            readonly TcpListener _tcp;
            readonly uint _address;
            readonly List<Socket> _connections = new List<Socket>();
            volatile bool _closed;

            public Endpoint(uint address)
            {
                _address = address;
                IPEndPoint local = new IPEndPoint(new IPAddress((long)address), HiQnetPorts.HIQNET_LISTEN_TCP);
                Udp = new UdpClient(local);
                Udp.EnableBroadcast = true;
                _tcp = new TcpListener(local);
                try
                {
                    _tcp.Start();
                }
                catch (SocketException)
                {
                    Udp.Close();
                    throw;
                }
                Start(UdpThread, "HQL UDP");
                Start(AcceptThread, "HQL TCP");
            }

            static void Start(ThreadStart work, string name)
            {
                Thread t = new Thread(work);
                t.Name = name;
                t.IsBackground = true;
                t.Start();
            }

            void UdpThread()
            {
                while (!_closed)
                {
                    try
                    {
                        IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                        byte[] frame = Udp.Receive(ref sender);
                        Arrived(frame, sender, _address, true);
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }
            }

            void AcceptThread()
            {
                while (!_closed)
                {
                    Socket s;
                    try
                    {
                        s = _tcp.AcceptSocket();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    lock (_connections)
                        _connections.Add(s);
                    Start(delegate { ConnectionThread(s); }, "HQL TCP connection");
                }
            }

            // Reads whole HiQnet frames from one connection (header: version, header length, message length 4 bytes).
            void ConnectionThread(Socket s)
            {
                try
                {
                    IPEndPoint sender = (IPEndPoint)s.RemoteEndPoint;
                    byte[] pre = new byte[HEADER_PRE_LEN];
                    while (ReadExact(s, pre, 0, pre.Length))
                    {
                        int length = pre[2] << 24 | pre[3] << 16 | pre[4] << 8 | pre[5];
                        if (length < pre.Length || length > 0x1000000)
                            break;
                        byte[] frame = new byte[length];
                        Buffer.BlockCopy(pre, 0, frame, 0, pre.Length);
                        if (!ReadExact(s, frame, pre.Length, length - pre.Length))
                            break;
                        Arrived(frame, sender, _address, false);
                    }
                }
                catch (Exception)
                {
                }
                lock (_connections)
                    _connections.Remove(s);
                s.Close();
            }

            static bool ReadExact(Socket s, byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    int got = s.Receive(buffer, offset, count, SocketFlags.None);
                    if (got <= 0)
                        return false;
                    offset += got;
                    count -= got;
                }
                return true;
            }

            public void Close()
            {
                _closed = true;
                Udp.Close();
                _tcp.Stop();
                lock (_connections)
                {
                    foreach (Socket s in _connections)
                        s.Close();
                }
            }
        }
    }
}
