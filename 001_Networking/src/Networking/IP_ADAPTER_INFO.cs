using System;
using System.Runtime.InteropServices;

/// <summary>
/// One network adapter of the list iphlpapi's GetAdaptersInfo writes (the IP_ADAPTER_INFO structure),
/// read from unmanaged memory; Next is the following adapter or null.
/// </summary>
public class IP_ADAPTER_INFO
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct IP_ADDRESS_STRING
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string String;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct IP_ADDR_STRING
	{
		public IntPtr Next;
		public IP_ADDRESS_STRING IpAddress;
		public IP_ADDRESS_STRING IpMask;
		public int Context;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	private struct NATIVE
	{
		public IntPtr Next;
		public int ComboIndex;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string AdapterName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
		public string Description;
		public uint AddressLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] Address;
		public int Index;
		public uint Type;
		public uint DhcpEnabled;
		public IntPtr CurrentIpAddress;
		public IP_ADDR_STRING IpAddressList;
		public IP_ADDR_STRING GatewayList;
	}

	private IntPtr _next;
	public string Description;
	public byte[] Address;
	public IP_ADDR_STRING IpAddressList;
	public IP_ADDR_STRING GatewayList;

	public IP_ADAPTER_INFO(IntPtr p, int offset)
	{
		NATIVE n = (NATIVE)Marshal.PtrToStructure(new IntPtr(p.ToInt64() + offset), typeof(NATIVE));
		_next = n.Next;
		Description = n.Description;
		Address = new byte[Math.Min(n.AddressLength, 8)];
		Array.Copy(n.Address, Address, Address.Length);
		IpAddressList = n.IpAddressList;
		GatewayList = n.GatewayList;
	}

	public IP_ADAPTER_INFO Next
	{
		get { return _next == IntPtr.Zero ? null : new IP_ADAPTER_INFO(_next, 0); }
	}
}
