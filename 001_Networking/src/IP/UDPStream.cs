using System;
using System.Net;
using System.Net.Sockets;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// A UDP socket bound to the local address that sends to one (broadcast) address
	/// and reads the datagrams it receives, one at a time.
	/// </summary>
	public class UDPStream : IPhyStream, IDisposable
	{
		private Socket _socket;
		private IPEndPoint _dest;
		private Exception _bindException = null;
		private byte[] _datagram = new byte[0];
		private int _read = 0;
		private PhyAddress _currentFrameSourceIPAddr = null;
		private bool _closing = false;

		public UDPStream(PhyAddress src, PhyAddress dest)
		{
			_dest = new IPEndPoint(IPAddress.Parse(dest.Address), dest.Port);
			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			_socket.EnableBroadcast = true;
			try
			{
				_socket.Bind(new IPEndPoint(IPAddress.Parse(src.Address), src.Port));
			}
			catch (SocketException ex)
			{
				_bindException = ex;
			}
		}

		public Socket AsyncReceiver
		{
			get { return _socket; }
		}

		public Exception BindException
		{
			get { return _bindException; }
		}

		public PhyAddress CurrentFrameSourceIPAddr
		{
			get { return _currentFrameSourceIPAddr; }
		}

		public bool Closing
		{
			get { return _closing; }
		}

		public void Send(byte[] data, int count, int timeout)
		{
			_socket.SendTo(data, 0, count, SocketFlags.None, _dest);
		}

		// takes count bytes of the current datagram, waiting up to timeout ms for one
		public byte[] Receive(out PhyAddress sender, int count, int timeout)
		{
			if (_read >= _datagram.Length)
			{
				if (!_socket.Poll(timeout * 1000, SelectMode.SelectRead))
				{
					sender = _currentFrameSourceIPAddr;
					return null;
				}
				byte[] buffer = new byte[65536];
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				int n = _socket.ReceiveFrom(buffer, ref from);
				_datagram = new byte[n];
				Buffer.BlockCopy(buffer, 0, _datagram, 0, n);
				_read = 0;
				_currentFrameSourceIPAddr = new PhyAddress((IPEndPoint)from);
			}
			sender = _currentFrameSourceIPAddr;
			int length = Math.Min(count, _datagram.Length - _read);
			byte[] data = new byte[length];
			Buffer.BlockCopy(_datagram, _read, data, 0, length);
			_read += length;
			return data;
		}

		public byte[] Receive(int count, int timeout)
		{
			PhyAddress sender;
			return Receive(out sender, count, timeout);
		}

		public int BytesAvailable()
		{
			if (_read < _datagram.Length)
			{
				return _datagram.Length - _read;
			}
			return _socket.Available;
		}

		public void ClearBuffer()
		{
			_datagram = new byte[0];
			_read = 0;
		}

		public void Close()
		{
			_closing = true;
			_socket.Close();
		}

		public void Dispose()
		{
			Close();
		}
	}
}
