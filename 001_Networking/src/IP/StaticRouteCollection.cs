using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// The static routes: Devices reached by unicast discovery, one IP address (optionally :port) a line
	/// in StaticRoutes.txt.
	/// </summary>
	public class StaticRouteCollection
	{
		private static StaticRouteCollection _instance = new StaticRouteCollection();
		private List<IPEndPoint> _routes = new List<IPEndPoint>();

		public static StaticRouteCollection GetInstance()
		{
			return _instance;
		}

		public void ReadFile(string path)
		{
			lock (_routes)
			{
				_routes.Clear();
				if (!File.Exists(path))
				{
					return;
				}
				foreach (string line in File.ReadAllLines(path))
				{
					string[] parts = line.Trim().Split(':');
					IPAddress ip;
					ushort port = PhyAddress.IQNET_TCP_PORT;
					if (IPAddress.TryParse(parts[0], out ip) && (parts.Length < 2 || ushort.TryParse(parts[1], out port)))
					{
						_routes.Add(new IPEndPoint(ip, port));
					}
				}
			}
		}

		public void Clear()
		{
			lock (_routes)
			{
				_routes.Clear();
			}
		}

		public bool Exists(long addr)
		{
			lock (_routes)
			{
				return _routes.Exists(ep => ep.Address.Address == addr);
			}
		}

		public List<IPEndPoint> GetStaticRouteList()
		{
			lock (_routes)
			{
				return new List<IPEndPoint>(_routes);
			}
		}
	}
}
