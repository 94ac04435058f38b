/*
 * Holds a device's network address text, its port and a broadcast flag, with equality and hashing
 * based on all three.
 */
using System;
using System.Net;

namespace TELTANEX.VALRIBEX.Networking
{
	public class PhyAddress
	{
		public const UInt16 IQNET_TCP_PORT = 3804;
		private string address;
		private bool broadcast ;
		private UInt16 port;

		#region Constructors
		public PhyAddress() {
			address = null;
			port = 0x00;
			broadcast = false;
		}

		public PhyAddress(string addr, UInt16 port)	{
			this.address = addr;
			this.port = port;
			this.broadcast = false;
		}

		/// <summary>
		/// Broadcast keeps its default of false here.
		/// </summary>
		public PhyAddress(IPEndPoint addr)
		{
			this.address = addr.Address.ToString();
			this.port = (ushort)addr.Port;
		}

		public PhyAddress(IPAddress addr, UInt16 port)
		{
			this.address = "";
			byte[] addrBytes = addr.GetAddressBytes();

			int i;
			for (i=0; i < addrBytes.Length-1; i++)
			{
				this.address += addrBytes[i].ToString();
				this.address += ".";
			}
			this.address += addrBytes[i].ToString();
			this.port = port;
		}

		#endregion

		#region Properties
		//Network Address string of device.  This would mostly refer to the IP address.
		public string Address {
			get {
				return address;
			}
			set {
				address = value;
			}
		}

		public bool Broadcast {
			get {
				return broadcast;
			}
			set {
				broadcast = value;
			}
		}

		//Network port of device
		public UInt16 Port {
			get {
				return port;
			}
			set {
				port = value;
			}
		}

		#endregion

		#region Override Methods

		public override string ToString() {
			string retval;

			if (broadcast)
				retval = "Broadcast ";
			else
				retval = "Unicast ";

			retval += this.address;
			retval +=	":";
			retval += this.port.ToString();
			return retval;
		}
		
		/// <summary>
		/// Any failure yields false instead of an exception. This includes a non-PhyAddress
		/// argument breaking the cast, or a null argument breaking the field access.
		/// </summary>
		public override bool Equals(object obj)
		{
			try {
				PhyAddress o = (PhyAddress)obj;
				if ((o.address == this.address) && (o.broadcast == this.broadcast) && (o.port == this.port))
					return true;
				else
					return false;
			} catch (System.Exception) {
				return false;
			}
		}

		/// <summary>
		/// Adds 577 for broadcast addresses, so the broadcast and unicast forms of one address and
		/// port usually hash differently, in line with Equals comparing the flag.
		/// </summary>
		public override int GetHashCode()
		{
			if (broadcast)
				return address.GetHashCode() + port + 577;
			else
				return address.GetHashCode() + port;
		}
		#endregion

	}
}
