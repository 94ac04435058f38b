using System;
using System.Collections;
using System.Management;
using Microsoft.Win32;
using System.Net.Sockets;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// This is an interface used to read and write HiQnet information structures
    /// to a buffer for individual HiQnet Physical Media.
    /// </summary>
    public interface INetInfo
    {
        /// <summary>
        /// Gets the network type
        /// </summary>
        ushort netType { get;}
        /// <summary>
        /// Gets the size of the network info structure.
        /// </summary>
        /// <returns></returns>
        ushort SizeOf();

        void Twiddle();
        
        /// <summary>
        /// Reads the information structure from an array.
        /// </summary>
        /// <param name="array">Array to convert.</param>
        /// <param name="c">Starting position of the array</param>
        void FromByteArray(byte[] array, ref int c);
        
        /// <summary>
        /// Returns the structure as a bytearray
        /// </summary>
        /// <returns>Byte array that is the object</returns>
        byte[] ToByteArray();
        
        /// <summary>
        /// Copies the object into the provided array at an offset
        /// </summary>
        /// <param name="array">Array to copy into</param>
        /// <param name="c">Start position</param>
        void ToByteArray(byte[] array, ref int c);
    }

    /// <summary>
    /// Defines how a user can can start and stop a physical medium (PHY).
    /// </summary>
    public interface IPhy
    {
        void Start(Hashtable startupParams);
        void Stop();
        bool isActive();
        IPhyStream getStream(PhyAddress src, PhyAddress dest, int flags, int connectionTimeout);
        IPhyStream getStream(PhyAddress src, PhyAddress dest, int flags, object protocolPrimative);
    }

    /// <summary>
    /// defines how a user can interact with a PHY connection.
    /// </summary>
    public interface IPhyStream
    {
        void Send(byte[] data, int count, int timeout);
        byte[] Receive(out PhyAddress sender, int count, int timeout);
        byte[] Receive(int count, int timeout);
        int BytesAvailable();
        void Close();
        bool Closing { get; }
    }

    /// <summary>
    /// Network identifier
    /// </summary>
    public enum NETWORK_ID : byte
    {
        NO_NETWORK_INFO = 0x00,
        TCPIP = 0x01,
        RS485 = 0x02,
        USBOLD = 0x03,
        RS232 = 0x04,
        USB = 0x05,
        FIREWIRE = 0x06,
        ETHERNET_AVB = 0x07,
        // DiscoveryManager's (005) names.
        NETID_TCP = TCPIP, NETID_ETHERNET_AVB = ETHERNET_AVB,
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct ErrorInfo
    {
        public Int32 tcp;
        public UInt32 ipAddress;
        public Int32 direction;
        public Int32 status;				// last errno 
        public IntPtr errorMessage;
        public int socketErrorCode;			// SOCKET_ERROR returned by Function.
        public IntPtr socketErrorMessage;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FrameInfo
    {
        public Int32 frameLength;
        public IntPtr frame;
        public UInt32 ipAddressTarget;
        public UInt32 ipAddressSource;
        public UInt16 nodeAddressTarget;
        public UInt16 nodeAddressSource;
    }
    
    // management callbacks
    public delegate void HQLSocketErrorHandler(ref ErrorInfo errorInfo, ref FrameInfo frameInfo);
    public delegate void ReceiveHiQnetFrameHandler(ref FrameInfo frameInfo, UInt16 protocolInfoLength, IntPtr protocolInfo);

    public interface IHiQnetListenerClient
    {
        event ReceiveHiQnetFrameHandler ReceiveHiQnetFrame;
        event HQLSocketErrorHandler HQLSocketError;

        int AttachHiQnetListener(UInt16 nodeAddress, UInt32 ipAddress);
        int SendHiQnetFrame(ref FrameInfo frameInfo);
        int DetachHiQnetListener(UInt16 nodeAddress, UInt32 ipAddress);
        int DetachHiQnetListener(UInt16 nodeAddress);
        int ShowStatisticsWindow(bool visible);
    }
        
    /// <summary>
    /// Values to use for setting the kind of network messages to log to the file.
    /// </summary>
    public enum eEventLogInterestEventIds : uint
    {
        None = 0x00000000,
        Watch_Dogs = 0x00000001,
        Networking = 0x00000002,
        Access_Control = 0x00000003,
        Hardware = 0x00000004,
        All = 0xffff
    }

    public enum TEST_TYPES
    {
        REVISION = 0x0000,
        CABLING = 0x0001,
        SWAP = 0x0002,
        POLARITY = 0x0003,
        SKEW = 0x0004
    }

    public enum FAULT_TYPES
    {        
        NOFAULT = 0x0000,
        CROSSTALK = 0x0001,
        OPEN = 0x0002,
        SHORT = 0x0003,
        FORCED = 0x0004,
        GIGABIT = 0x0005
    }

    public enum FIELD_TYPES
    {
        REVISION = 0x0001,
        CABLESTATUS = 0x0002,
        CROSSTALK = 0x0003,
        CABLELENGTH = 0x0004,
        FAULTDISTANCE = 0x0005,
        SWAP = 0x0006,
        POLARITY = 0x0007,
        SKEW = 0x0008,
        RJ11 = 0x0009,
        UNSUPPORTED_TEST = 0x000A
    }
}
