using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// IP physical layer: hands out a UDP stream (flags 1) bound to the local address,
	/// or a TCP stream (flags 0) connected from the local address to the destination.
	/// </summary>
	public class TCPPhy : IPhy
	{
		private bool _active = false;

		public TCPPhy()
		{
		}

		public void Start(Hashtable startupParams)
		{
			_active = true;
		}

		public void Stop()
		{
			_active = false;
		}

		public bool isActive()
		{
			return _active;
		}

		public IPhyStream getStream(PhyAddress src, PhyAddress dest, int flags, int connectionTimeout)
		{
			if (flags == 1)
			{
				return new UDPStream(src, dest);
			}

			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			TcpClientOpened.Add(s);
			try
			{
				s.Bind(new IPEndPoint(IPAddress.Parse(src.Address), 0));
				IAsyncResult iar = s.BeginConnect(new IPEndPoint(IPAddress.Parse(dest.Address), dest.Port), null, null);
				if (!iar.AsyncWaitHandle.WaitOne(connectionTimeout))
				{
					s.Close();
					throw new NetworkException(NetworkException.CODES.PHY_TIMEOUT);
				}
				s.EndConnect(iar);
			}
			finally
			{
				TcpClientOpened.Remove(s);
			}
			return new TCPStream(dest, s);
		}

		public IPhyStream getStream(PhyAddress src, PhyAddress dest, int flags, object protocolPrimative)
		{
			if (flags == 1)
			{
				return new UDPStream(src, dest);
			}
			return new TCPStream(dest, (Socket)protocolPrimative);
		}
	}
}
