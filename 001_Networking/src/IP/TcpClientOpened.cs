using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// The TCP client sockets still connecting; closed when the transport stops.
	/// </summary>
	public class TcpClientOpened
	{
		private static List<Socket> _pending = new List<Socket>();

		public static void Add(Socket s)
		{
			lock (_pending)
			{
				_pending.Add(s);
			}
		}

		public static void Remove(Socket s)
		{
			lock (_pending)
			{
				_pending.Remove(s);
			}
		}

		public static void CloseAllPendingConnections()
		{
			lock (_pending)
			{
				foreach (Socket s in _pending)
				{
					s.Close();
				}
				_pending.Clear();
			}
		}
	}
}
