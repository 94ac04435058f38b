/*
 * Drives a Windows serial port as a physical layer through kernel32 calls on one shared handle,
 * _hFile. Start reads the port name and baud rate from the startup table, opens the port
 * exclusively, applies 8N1 settings, sets timeouts and queue sizes, and purges old data. Receive
 * and Send then do blocking ReadFile and WriteFile on that handle, throwing NetworkException with
 * PHY_UNINITIALIZED while the handle is Zero and PHY_IO_ERROR, after logging, when the call fails.
 * getStream hands back this same object, so every stream shares the port. Stop closes the handle
 * and resets it to Zero.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// (1.3) RS232 physical layer
	/// </summary>
	public class RS232Phy:IPhy,IPhyStream
	{
		/*WIN BASED*/
		[DllImport("kernel32.dll",SetLastError=true, CharSet=CharSet.Auto)]
		internal static extern IntPtr CreateFile(string lpFileName, uint
			dwDesiredAccess, int dwShareMode, IntPtr securityAttrs, uint dwCreationDisposition,
			uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll")]
		internal static extern bool CloseHandle(IntPtr handle);

		[DllImport("kernel32.dll", SetLastError=true)]
		unsafe static extern bool ReadFile( IntPtr hFile, [Out] byte[] lpBuffer,
			uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError=true)]
		internal unsafe static extern bool WriteFile( IntPtr hFile, byte[] lpBuffer,
			uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

		/// <summary>
		/// Pack=1 gives a 28-byte layout, so sizeof(DCB) in Start is 28; the flag properties read
		/// and write bit fields of Flags, and setters do not mask value, so it must fit the field
		/// width (1 bit, or 2 bits for fDtrControl and fRtsControl).
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		internal struct DCB 
		{
			public int DCBlength;
			public uint BaudRate;
			public uint Flags;
			public uint fBinary 
			{ 
				get { return (Flags & 1); } 
				set { Flags = Flags & 0xFFFFFFFE | (value); } 
			}
			public uint fParity
			{ 
				get { return (Flags >> 1) & 1; } 
				set { Flags = Flags & 0xFFFFFFFD | (value << 1); } 
			}
			public uint fOutxCtsFlow
			{ 
				get { return (Flags >> 2) & 1; } 
				set { Flags = Flags & 0xFFFFFFFB | (value << 2); } 
			}
			public uint fOutxDsrFlow
			{ 
				get { return (Flags >> 3) & 1; } 
				set { Flags = Flags & 0xFFFFFFF7 | (value << 3); } 
			}
			public uint fDtrControl
			{ 
				get { return (Flags >> 4) & 3; } 
				// Clears bits 4 and 5 and then ORs value in; with DTR_CONTROL_ENABLE (1) from
				// Start this sets bit 4, adding 0x10 to Flags.
				set { Flags = Flags & 0xFFFFFFCF | (value << 4); } 
			}
			public uint fDsrSensitivity
			{ 
				get { return (Flags >> 6) & 1; } 
				set { Flags = Flags & 0xFFFFFFBF | (value << 6); } 
			}
			public uint fTXContinueOnXoff
			{ 
				get { return (Flags >> 7) & 1; } 
				set { Flags = Flags & 0xFFFFFF7F | (value << 7); } 
			}
			public uint fOutX
			{ 
				get { return (Flags >> 8) & 1; } 
				set { Flags = Flags & 0xFFFFFEFF | (value << 8); } 
			}
			public uint fInX
			{ 
				get { return (Flags >> 9) & 1; } 
				set { Flags = Flags & 0xFFFFFDFF | (value << 9); } 
			}
			public uint fErrorChar
			{ 
				get { return (Flags >> 10) & 1; } 
				set { Flags = Flags & 0xFFFFFBFF | (value << 10); } 
			}
			public uint fNull
			{ 
				get { return (Flags >> 11) & 1; } 
				set { Flags = Flags & 0xFFFFF7FF | (value << 11); } 
			}
			public uint fRtsControl
			{ 
				get { return (Flags >> 12) & 3; } 
				// Same two-bit pattern at bits 12 and 13; RTS_CONTROL_ENABLE gives 1 << 12 =
				// 0x1000.
				set { Flags = Flags & 0xFFFFCFFF | (value << 12); } 
			}
			public uint fAbortOnError
			{ 
				get { return (Flags >> 14) & 1; } 
				set { Flags = Flags & 0xFFFFBFFF | (value << 14); } 
			}
			public ushort wReserved;
			public ushort XonLim;
			public ushort XoffLim;
			public byte ByteSize;
			public byte Parity;
			public byte StopBits;
			public sbyte XonChar;
			public sbyte XoffChar;
			public sbyte ErrorChar;
			public sbyte EofChar;
			public sbyte EvtChar;
			public ushort wReserved1;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct COMMTIMEOUTS 
		{
			public int ReadIntervalTimeout;
			public int ReadTotalTimeoutMultiplier;
			public int ReadTotalTimeoutConstant;
			public int WriteTotalTimeoutMultiplier;
			public int WriteTotalTimeoutConstant;

			/// <summary>
			/// Arguments map in order: r1 to r3 to the three read fields, w1 and w2 to the two
			/// write fields.
			/// </summary>
			public COMMTIMEOUTS(int r1,int r2,int r3,int w1,int w2)
			{
				ReadIntervalTimeout=r1;
				ReadTotalTimeoutMultiplier=r2;
				ReadTotalTimeoutConstant=r3;
				WriteTotalTimeoutMultiplier=w1;
				WriteTotalTimeoutConstant=w2;
			}
		}

		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		internal static extern bool SetCommTimeouts( IntPtr hFile,
			ref COMMTIMEOUTS lpCommTimeouts );

		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		internal static extern bool SetCommState( IntPtr hFile, ref DCB lpDCB );

		private const uint PURGE_TXABORT = 0x0001;
		private const uint PURGE_RXABORT = 0x0002;
		private const uint PURGE_TXCLEAR = 0x0004;
		private const uint PURGE_RXCLEAR = 0x0008;

		private const uint FILE_FLAG_OVERLAPPED    = 0x40000000;
		private const uint OPEN_EXISTING           = 0x00000003;

		private const uint GENERIC_READ  = 0x80000000;                          
		private const uint GENERIC_WRITE = 0x40000000;

		private const uint FILE_ATTRIBUTE_NORMAL   = 0x00000080;

		private const uint DTR_CONTROL_ENABLE      = 0x00000001;
		private const uint RTS_CONTROL_ENABLE      = 0x00000001;

		private const uint ERROR_IO_PENDING    = 997;

		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		internal static extern bool PurgeComm( IntPtr hFile, uint dwFlags );

		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		internal static extern bool SetupComm( IntPtr hFile, int dwInQueue, int dwOutQueue );

		[StructLayout(LayoutKind.Sequential)]
		internal struct COMSTAT
		{
			public uint Flags;
			public uint cbInQue;
			public uint cbOutQue;

			public COMSTAT(uint v1,uint v2,uint v3)
			{
				Flags=v1;
				cbInQue=v2;
				cbOutQue=v3;
			}
		}

		[DllImport("kernel32.dll",CharSet=CharSet.Auto,SetLastError=true)]
		internal static extern bool ClearCommError( IntPtr hFile, ref int lpErrors,
			ref COMSTAT lpStat );

		[DllImport("kernel32.dll",SetLastError=true)]
		internal static extern int GetLastError();

		public enum Parity
		{
			None = 0,
			Odd = 1,
			Even = 2,
			Mark = 3,
			Space = 4
		}
		public enum StopBits
		{
			One = 0,
			OneAndHalf = 1,
			Two = 2
		}

		#region IPhy Members

		bool _Closing=false;
		public bool Closing
		{
			get{
				return _Closing;
			}
		}

		/// <summary>
		/// Zero before Start and after Stop; -1 when CreateFile failed in Start, which then throws
		/// before any port settings are applied.
		/// </summary>
		IntPtr _hFile=IntPtr.Zero;

		public RS232Phy()
		{
		}
		/// <summary>
		/// (3.0) test port in startup to ensure port can be opened (and doesn't crash the app) (HPIG #1243)
		/// </summary>
		/// <param name="comport"></param>
		/// <returns></returns>
		public static bool TestComPort(String comport)
		{
			// Strips an optional ":baud" suffix, so "COM1:9600" is opened as "COM1".
			if(comport.IndexOf(':')!=-1)
			{
				comport=comport.Substring(0,comport.IndexOf(":"));
			}
			// Share mode 0 asks for exclusive access, so a port held by another process fails
			// here; the handle is closed at once and only the outcome is returned.
			IntPtr workingHandle=CreateFile(comport,
				GENERIC_READ | GENERIC_WRITE,
				0,
				IntPtr.Zero,
				OPEN_EXISTING,
				FILE_ATTRIBUTE_NORMAL,
				IntPtr.Zero);
			// -1 is the INVALID_HANDLE_VALUE that CreateFile returns on failure.
			if(workingHandle.ToInt32()==-1)
			{
				return false;
			}
			CloseHandle(workingHandle);
			return true;
		}
		public void Start(Hashtable startupParams)
		{
			String port=(String)startupParams["RS232Port"];
			String rs232Speed=(String)startupParams["RS232BaudRate"];

			// A "port:baud" value overrides RS232BaudRate, e.g. "COM3:19200" gives port "COM3" and
			// speed 19200; a non-numeric speed makes Convert.ToUInt32 throw FormatException before
			// the port is opened.
			if(port.IndexOf(':')!=-1)
			{
				rs232Speed=port.Substring(port.IndexOf(":")+1);
				port=port.Substring(0,port.IndexOf(":"));
			}
			UInt32 speed=Convert.ToUInt32(rs232Speed,10);

			// (1.0) - Initialize Member Variables.
			_hFile = (IntPtr)0;

			// (1.0) - Create File.
			_hFile = CreateFile(port,
				GENERIC_READ | GENERIC_WRITE,
				0,
				IntPtr.Zero,
				OPEN_EXISTING,
				Networking.RS232Phy.FILE_ATTRIBUTE_NORMAL,
				IntPtr.Zero);
			RenriRa.Trace(4,"Opened 232 File Handle "+_hFile.ToString());
			// (1.0) - Check the handle
			if( _hFile.ToInt32() == -1 ) 
				throw new Exception("Unable to start up port "+port);

			// (1.0) - Set DCB.
			unsafe{
				// new DCB() starts with Flags and every field zero, so only the values set below
				// apply: 8 data bits, no parity, one stop bit, DTR and RTS held on, and no
				// hardware or XON/XOFF flow control.
				DCB dcb = new DCB();
				dcb.DCBlength = sizeof(DCB);
				dcb.BaudRate = speed;
				dcb.fBinary = 1;
				dcb.fParity = 0;

				//IQHPRO_USED 8N1
				dcb.ByteSize = 8;
				dcb.Parity = 0;//0=no parity
				dcb.StopBits = 0;//0=1 stopbit, 2=2stopbits

				dcb.fOutxCtsFlow = 0;
				dcb.fOutxDsrFlow = 0;
				dcb.fDsrSensitivity = 0;

				dcb.fDtrControl = Networking.RS232Phy.DTR_CONTROL_ENABLE;
				dcb.fRtsControl = Networking.RS232Phy.RTS_CONTROL_ENABLE;

				dcb.fTXContinueOnXoff = 1;
				dcb.fOutX = 0;
				dcb.fInX = 0;
				dcb.fErrorChar = 0;
				dcb.fNull = 0;
				dcb.fAbortOnError = 0;
				dcb.XonLim = 0;
				dcb.XoffLim = 0;
				dcb.XonChar = (sbyte)0x11;
				dcb.XoffChar = (sbyte)0x13;
				dcb.ErrorChar = (sbyte)'?';
				dcb.EofChar = 0;
				dcb.EvtChar = 0; 

				// (1.0) - Set Comm State.
				Networking.RS232Phy.SetCommState( _hFile, ref dcb );
			}

			// (1.0) - Set Comm Time Outs.
			RS232Phy.COMMTIMEOUTS commTimeOuts= new RS232Phy.COMMTIMEOUTS(0, 0, 0, 0, 0);

			//(1.2) - This enables readfiles to return with less bytes than requested - needed for multi byte frames
			commTimeOuts.ReadTotalTimeoutConstant = 100;
			// With ReadIntervalTimeout and both multipliers 0, a read waits at most 100 ms
			// whatever nCount is, and a write at most 4000 ms.
			commTimeOuts.WriteTotalTimeoutConstant = 4000;
			RS232Phy.SetCommTimeouts( _hFile, ref commTimeOuts );

			// (1.0) - Setup Comm
			Networking.RS232Phy.SetupComm( _hFile, 10240, 10240 );
			// (1.0) - Purge Comm
			Networking.RS232Phy.PurgeComm( _hFile, Networking.RS232Phy.PURGE_TXCLEAR | 
				Networking.RS232Phy.PURGE_RXCLEAR | Networking.RS232Phy.PURGE_TXABORT | 
				Networking.RS232Phy.PURGE_RXABORT );
		}

		public void Stop()
		{
			// Checks both invalid values so no bad handle is closed; resetting to Zero makes a
			// second Stop do nothing and makes later Receive and Send throw PHY_UNINITIALIZED.
			if(_hFile.ToInt32()!=-1 && _hFile!=IntPtr.Zero)
			{
				RenriRa.Trace(4,"Closing 232 File Handle "+_hFile.ToString());
				CloseHandle(_hFile);
				_hFile=IntPtr.Zero;
			}
		}
		
		public bool isActive()
		{	//(HPIG #1244)
			// Same test as Stop: true only while the handle is neither Zero nor -1.
			return (_hFile.ToInt32()!=-1 && _hFile != IntPtr.Zero);
		}

		/// <summary>
		/// Ignores every argument and returns this object, so all streams share the one handle
		/// opened by Start.
		/// </summary>
		public IPhyStream getStream(PhyAddress src,PhyAddress dest,int flags, int connectionTimeout)
		{
			return this;
		}

		public IPhyStream getStream(PhyAddress src,PhyAddress dest,int flags, Object protocolPrimative)
		{
			return this;
		}

		/// <summary>
		/// Blocks in a synchronous ReadFile bounded by the 100 ms read timeout from Start; sender
		/// is always an empty address with 0. For example nCount 16 with 5 bytes received returns a
		/// 5-byte copy, and nothing received returns null, so callers must handle both short arrays
		/// and null.
		/// </summary>
		public byte[] Receive(out PhyAddress sender,int nCount,int nTimeout)
		{
			sender=new PhyAddress("",0);
			if(_hFile==IntPtr.Zero)
			{
				throw new NetworkException(NetworkException.CODES.PHY_UNINITIALIZED);
			}

			byte[] Buffer=new byte[nCount];

			uint NumOfBytesRead;
			bool ret=RS232Phy.ReadFile(_hFile,Buffer,
				(uint)nCount,out NumOfBytesRead,IntPtr.Zero);

			// The Win32 error code is logged before PHY_IO_ERROR is thrown, so the log holds the
			// detail the exception lacks.
			if(!ret)
			{
				int ex=GetLastError();
				TELTANEX.VALRIBEX.TeltaNexEventLog.RenriRa.Log(0,logType.TYPE_GENERAL_ERROR,
					logCategory.CAT_GENERIC_COMMUNICATIONS,logPriority.PRIORITY_HIGH,DateTime.Now,
					"COM Port Read Error","Please remove any COM ports from the network options list that\r\nmay be in use by other applications, such as a modem.\r\nGetLastError = "+ex.ToString());

				throw new NetworkException(NetworkException.CODES.PHY_IO_ERROR);
			}
			else if(NumOfBytesRead<(uint)nCount)
			{
				if(NumOfBytesRead==0)
				{
					Buffer=null;
				}
				else
				{
					byte[] BufferRead=new byte[NumOfBytesRead];
					Array.Copy(Buffer,BufferRead,NumOfBytesRead);
					Buffer=BufferRead;
				}
			}
			return(Buffer);
		}

		public int BytesAvailable()
		{
			// Always throws PHY_UNSUPPORTED.
			throw new NetworkException(NetworkException.CODES.PHY_UNSUPPORTED);
		}

		/// <summary>
		/// Same read as the overload above, with the sender dropped.
		/// </summary>
		public byte[] Receive(int nCount,int nTimeout)
		{
			PhyAddress sender;
			return(Receive(out sender,nCount,nTimeout));
		}

		/// <summary>
		/// Writes the first nCount bytes of Buffer synchronously, bounded by the 4000 ms write
		/// timeout from Start; only a false return from WriteFile becomes a logged PHY_IO_ERROR.
		/// </summary>
		public void Send(byte[] Buffer,int nCount,int nTimeout)
		{
			if(_hFile==IntPtr.Zero)
			{
				throw new NetworkException(NetworkException.CODES.PHY_UNINITIALIZED);
			}
			uint NBytesWritten;
			bool ret=RS232Phy.WriteFile(_hFile, Buffer,
				(uint)nCount, out NBytesWritten, IntPtr.Zero);
			if(!ret)
			{
				int ex=GetLastError();
				TELTANEX.VALRIBEX.TeltaNexEventLog.RenriRa.Log(0,logType.TYPE_GENERAL_ERROR,
					logCategory.CAT_GENERIC_COMMUNICATIONS,logPriority.PRIORITY_HIGH,DateTime.Now,
					"COM Port Write Error","Please remove any COM ports from the network options list that\r\nmay be in use by other applications, such as a modem.\r\nAlso remove any COM ports from the list that do not really exist.\r\nAfter removing these COM ports, please restart SA.\r\nGetLastError = "+ex.ToString());

				throw new NetworkException(NetworkException.CODES.PHY_IO_ERROR);
			}
		}

		/// <summary>
		/// Does nothing; the port handle is released only by Stop.
		/// </summary>
		public void Close()
		{
		}

		#endregion
	}
}
