using System;
using System.Net.Sockets;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// A connected TCP socket read and written as a byte stream.
	/// </summary>
	public class TCPStream : IPhyStream
	{
		private PhyAddress _remote;
		private Socket _socket;
		private bool _closing = false;

		public TCPStream(PhyAddress remote, Socket s)
		{
			_remote = remote;
			_socket = s;
		}

		public Socket GetSocket()
		{
			return _socket;
		}

		public bool Closing
		{
			get { return _closing; }
		}

		public void Send(byte[] data, int count, int timeout)
		{
			_socket.SendTimeout = timeout;
			int sent = 0;
			while (sent < count)
			{
				sent += _socket.Send(data, sent, count - sent, SocketFlags.None);
			}
		}

		// reads exactly count bytes
		public byte[] Receive(out PhyAddress sender, int count, int timeout)
		{
			sender = _remote;
			byte[] data = new byte[count];
			int got = 0;
			_socket.ReceiveTimeout = timeout;
			while (got < count)
			{
				int n = _socket.Receive(data, got, count - got, SocketFlags.None);
				if (n == 0)
				{
					throw new NetworkException(NetworkException.CODES.PHY_IO_ERROR);
				}
				got += n;
			}
			return data;
		}

		public byte[] Receive(int count, int timeout)
		{
			PhyAddress sender;
			return Receive(out sender, count, timeout);
		}

		public int BytesAvailable()
		{
			return _socket.Available;
		}

		public void Close()
		{
			_closing = true;
			_socket.Close();
		}
	}
}
