// Stand-in for the client of the HiQnet Listener (HQL), the Windows service that lets several HiQnet programs share port 3804.
// Here the listener is a hub inside this process: each client attaches node addresses, and a frame sent through one
// client reaches every other client with a listener attached, which then picks the frames meant for it.
// Compiled into the library (it uses the library's FrameInfo, ErrorInfo and handler types).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TELTANEX.VALRIBEX.Networking
{
    public class HQLClient : IHiQnetListenerClient, IDisposable
    {
        const int S_OK = 0;
        const int S_FAIL = 1;

        static readonly List<HQLClient> _clients = new List<HQLClient>();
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
                _listeners.Add(new KeyValuePair<ushort, uint>(nodeAddress, ipAddress));
            return S_OK;
        }

        public int DetachHiQnetListener(ushort nodeAddress, uint ipAddress)
        {
            lock (_clients)
                _listeners.RemoveAll(l => l.Key == nodeAddress && l.Value == ipAddress);
            return S_OK;
        }

        public int DetachHiQnetListener(ushort nodeAddress)
        {
            lock (_clients)
                _listeners.RemoveAll(l => l.Key == nodeAddress);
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
            lock (_clients)
                receivers = _clients.FindAll(c => c != this && c._listeners.Count > 0);
            foreach (HQLClient receiver in receivers)
                ThreadPool.QueueUserWorkItem(delegate { receiver.Deliver(sent, frame); });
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
            }
        }
    }
}
