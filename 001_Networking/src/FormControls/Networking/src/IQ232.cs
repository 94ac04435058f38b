using System;
using System.Collections;
using System.Threading;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// HiQnet over a serial (RS232) link to one Device: frames are written to and read from the
	/// Phy stream the Router gives it; a disco from the Device makes its node active, keep-alive
	/// discos go out every REQUESTED_KEEP_ALIVE_RATE ms, and a Device that says goodbye or stays
	/// silent for 25 s goes inactive.
	/// </summary>
	public class IQ232 : Protocol
	{
		public delegate bool ConnectionActiveHandler(Protocol proto, ushort NodeId, ushort Cost, byte[] guid);
		public delegate void ConnectionInactiveHandler(Protocol proto, ushort NodeId);
		public delegate void NodeAddressChangedHandler(Protocol proto, ushort AddressOld, ushort AddressNew);

		public event ConnectionActiveHandler ConnectionActive;
		public event ConnectionInactiveHandler ConnectionInactive;
		public event NodeAddressChangedHandler NodeAddressChanged;

		public static ushort REQUESTED_KEEP_ALIVE_RATE = 10000;
		public static bool SEND_KEEP_ALIVE_DISABLED = false;

		private const int READ_TIMEOUT_MS = 100;
		private const int NODE_TIMEOUT_MS = 25000;
		// largest message this node announces in its disco
		private const uint MAX_MESSAGE_SIZE = 1024;

		private int _connectionNum;
		private ushort _myNodeAddress;
		private byte[] _appGuid;
		private bool _running = false;
		private bool _deviceNoOffline = false;
		private Thread _readThread;
		private Thread _writeThread;

		// the Device at the other end of the cable
		private ushort _nodeAddr = 0;
		private byte[] _nodeGuid = new byte[16];
		private uint _maxMessageSize = 1024;
		private DateTime _lastReceived;
		private DateTime _lastSent = DateTime.MinValue;

		public IQ232(int connNum, ushort node, byte[] guid)
		{
			_connectionNum = connNum;
			_myNodeAddress = node;
			_appGuid = guid;
		}

		public override bool Start(Hashtable startupParams)
		{
			_Stopping = false;
			Phy.Start(startupParams);
			_running = true;
			_readThread = new Thread(new ThreadStart(ReadThread));
			_readThread.Name = "IQ232Read" + _connectionNum;
			_writeThread = new Thread(new ThreadStart(WriteThread));
			_writeThread.Name = "IQ232Write" + _connectionNum;
			_readThread.Start();
			_writeThread.Start();
			return true;
		}

		public override bool Stop()
		{
			if (!_running)
				return false;
			_running = false;
			_Stopping = true;
			_readThread.Join();
			_writeThread.Join();
			Phy.Stop();
			NodeInactive();
			FreeAllQueues();
			return true;
		}

		// reads count bytes; null when nothing came within the read timeout
		private byte[] ReadExact(int count)
		{
			byte[] result = new byte[count];
			int got = 0;
			while (got < count && _running)
			{
				byte[] part = PhyStream.Receive(count - got, READ_TIMEOUT_MS);
				if (part == null)
				{
					if (got == 0)
						return null;
					continue;
				}
				Buffer.BlockCopy(part, 0, result, got, part.Length);
				got += part.Length;
			}
			return got == count ? result : null;
		}

		private void ReadThread()
		{
			while (_running)
			{
				try
				{
					byte[] head = ReadExact(2);
					if (head == null || head[0] != IQNetHeader.HEADER_VERSION)
						continue;
					byte[] rest = ReadExact(head[1] - IQNetHeader.HEADER_LEN_BEFORE_TYPE_FIELD);
					if (rest == null)
						continue;
					IQFRAME frame = new IQFRAME();
					frame.Header = new IQNetHeader(head[0], head[1], rest);
					int payloadSize = (int)(frame.Header.TotalPacketLength - frame.Header.HeaderLen);
					if (payloadSize > 0)
					{
						frame.Payload = ReadExact(payloadSize);
						if (frame.Payload == null)
							continue;
					}
					HandleIncomingMessage(frame);
				}
				catch (Exception err)
				{
					RenriRa.Log(_nodeAddr, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "IQ232.ReadThread", err.Message);
					Thread.Sleep(READ_TIMEOUT_MS);
				}
			}
		}

		private void HandleIncomingMessage(IQFRAME frame)
		{
			if (frame.Header.Dest.node != IQConstants.ADDR_BROADCAST && frame.Header.Dest.node != _myNodeAddress)
				return;
			_lastReceived = DateTime.Now;

			if (frame.Header.Method == (ushort)METHODS.IQMSG_DISCO && (frame.Header.Flags & FLAGS.IQMSGFLAG_ERROR) == 0
				&& frame.Payload != null && frame.Payload.Length >= new M_IQINFO_DISCO().SizeOf())
			{
				M_IQINFO_DISCO disco = new M_IQINFO_DISCO();
				byte[] discoData = new byte[disco.SizeOf()];
				Buffer.BlockCopy(frame.Payload, 0, discoData, 0, discoData.Length);
				disco.FromByteArray(discoData);
				disco.Twiddle();
				if (_nodeAddr != 0 && disco.Node != _nodeAddr && MacAddress.Equals(disco.Guid.Guid, _nodeGuid))
				{
					ushort old = _nodeAddr;
					_nodeAddr = disco.Node;
					if (NodeAddressChanged != null)
						NodeAddressChanged(this, old, _nodeAddr);
				}
				_maxMessageSize = disco.MaxMessageSize;
				if (_nodeAddr == 0)
				{
					_nodeAddr = disco.Node;
					Buffer.BlockCopy(disco.Guid.Guid, 0, _nodeGuid, 0, 16);
					Router.GlobalNetwork.Sessions.SetDiscoInfo(_nodeAddr, frame, null, this);
					if (ConnectionActive != null && !ConnectionActive(this, _nodeAddr, (ushort)(disco.Cost + 1), disco.Guid.Guid))
						_nodeAddr = 0;
				}
			}
			else if (frame.Header.Method == (ushort)METHODS.IQMSG_GOODBYE && frame.Header.Src.node == _nodeAddr)
			{
				InboundPut(frame);
				NodeInactive();
				return;
			}
			InboundPut(frame);
		}

		private void NodeInactive()
		{
			if (_nodeAddr == 0)
				return;
			ushort node = _nodeAddr;
			_nodeAddr = 0;
			if (ConnectionInactive != null)
				ConnectionInactive(this, node);
		}

		private void WriteFrame(IQFRAME frame)
		{
			byte[] header = frame.Header.ToByteArray();
			int size = (int)frame.Header.TotalPacketLength;
			byte[] buf = new byte[size];
			Buffer.BlockCopy(header, 0, buf, 0, header.Length);
			if (frame.Payload != null)
				Buffer.BlockCopy(frame.Payload, 0, buf, header.Length, size - header.Length);
			PhyStream.Send(buf, size, 4000);
			_lastSent = DateTime.Now;
		}

		private void SendKeepAlive()
		{
			IQFRAME frame = new IQFRAME();
			frame.Header.Version = IQNetHeader.HEADER_VERSION;
			frame.Header.Src = new IQNetAddress(_myNodeAddress, 0);
			frame.Header.Dest = new IQNetAddress(_nodeAddr == 0 ? (ushort)IQConstants.ADDR_BROADCAST : _nodeAddr, 0);
			frame.Header.Method = (ushort)METHODS.IQMSG_DISCO;
			frame.Header.Flags = FLAGS.IQMSGFLAG_INFORMATION;
			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = _myNodeAddress;
			disco.Cost = 1;
			disco.KeepAlivePeriod = REQUESTED_KEEP_ALIVE_RATE;
			disco.MaxMessageSize = MAX_MESSAGE_SIZE;
			Buffer.BlockCopy(_appGuid, 0, disco.Guid.Guid, 0, 16);
			disco.NetworkID = (byte)NETWORK_ID.RS232;
			disco.Twiddle();
			frame.Payload = disco.ToByteArray();
			WriteFrame(frame);
		}

		private void WriteThread()
		{
			while (_running)
			{
				try
				{
					for (IQFRAME frame = OutboundGet(); frame != null && _running; frame = OutboundGet())
					{
						if (!frame.doNotRoute)
							WriteFrame(frame);
					}
					DateTime now = DateTime.Now;
					if (!SEND_KEEP_ALIVE_DISABLED && now >= _lastSent.AddMilliseconds(REQUESTED_KEEP_ALIVE_RATE))
						SendKeepAlive();
					if (_nodeAddr != 0 && !_deviceNoOffline && now - _lastReceived > TimeSpan.FromMilliseconds(NODE_TIMEOUT_MS))
						NodeInactive();
				}
				catch (Exception err)
				{
					RenriRa.Log(_nodeAddr, logType.ERROR, logCategory.NETWORK_EVENT, logPriority.IMMEDIATE, DateTime.Now, "IQ232.WriteThread", err.Message);
				}
				OutboundAddedEvent.WaitOne(READ_TIMEOUT_MS);
			}
		}

		public override INetInfo GetNetInfo(ushort nodeAddr)
		{
			return null;
		}

		public override NETWORK_ID GetNetworkType()
		{
			return NETWORK_ID.RS232;
		}

		public override uint GetMaxPayload(ushort nodeAddress)
		{
			return _maxMessageSize;
		}

		public override GUID_BLOCK_TYPE GetGuidForNode(ushort nodeAddress)
		{
			if (nodeAddress != _nodeAddr || _nodeAddr == 0)
				return null;
			return new GUID_BLOCK_TYPE(_nodeGuid);
		}

		public override void SetDeviceNoOffline(bool enabled)
		{
			_deviceNoOffline = enabled;
		}
	}
}
