using System;

using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// Host Networking is the part of the frameowrk that handles sending and receiving messages.  It is
	/// Responsible for creating a data frame an placing all sections of the IQ network packet into the 
	/// frame.  After constructing the packet, it will deliver the data packet to the 
	/// system using and arbitrator routing library that is loaded at system startup.  The HostNetworking
	/// is responsbile that data packets are sent with proper priority and that sent data frames
	/// are retried if they are not acknowledged in a specified timeframe.  It is also responsible for 
	/// validating data frames that are received and dispatching them to the appropriate instance casting
	/// handlers.
	/// Custom messaging and method handling functions are provided to Vespera by overriding the
	/// default dispatch class loaded at statup.
	/// </summary>
	public partial class IQMessaging
	{
		///////////////////////////////////////////////////////////////////////////

		#region Services

		#region HiQnetManager Info
        //a more generic version of other send messages
        public bool SendEndFlashSessionInfo(IQNetAddress Dest, ushort Status)
        {
            return SendEndFlashSessionInfo(Dest, MyAddress, Status, 0);
        }

        public bool SendEndFlashSessionInfo(IQNetAddress Dest, IQNetAddress Src, ushort Status)
        {
            return SendEndFlashSessionInfo(Dest, Src, Status, 0);
        }

        public bool SendEndFlashSessionInfo(IQNetAddress Dest, IQNetAddress Src, ushort Status, ushort Flags)
		{
            //
            //Make an IQData frame
            //
            IQFRAME newFrame = CreateFrame(METHODS.IQMSG_ENDFLASHSESSION, Dest, Src, (ushort)(Flags | FLAGS.IQMSGFLAG_INFORMATION));
            M_IQINFO_ENDFLASHSESSION endSessionInfo = new M_IQINFO_ENDFLASHSESSION();
            endSessionInfo.status = Status;
            return SendFrame(newFrame, endSessionInfo);
        }

        #endregion

        #region HiQnetManager OID
        //Flash Erase message
        public bool SendFlashErase(IQNetAddress Dest, UInt32 Address)
        {
            return SendFlashErase(Dest, MyAddress, Address, 0);
        }

        public bool SendFlashErase(IQNetAddress Dest, IQNetAddress Src, UInt32 Address)
        {
            return SendFlashErase(Dest, Src, Address, 0);
        }

        public bool SendFlashErase(IQNetAddress Dest, IQNetAddress Src, UInt32 Address, ushort Flags)
        {
            //
            //Make an IQData frame
            //
            IQFRAME newFrame = CreateFrame(METHODS.IQMSG_FLASHERASE, Dest, Src, Flags);
            M_IQDATA_FLASHERASE flashErase = new M_IQDATA_FLASHERASE();
            flashErase.address = Address;
            return SendFrame(newFrame, flashErase);
        }

        //Flash Write
        public bool SendFlashWrite(IQNetAddress Dest, UInt32 Address, byte[] Data)
        {
            return SendFlashWrite(Dest, MyAddress, Address, Data, 0);
        }

        public bool SendFlashWrite(IQNetAddress Dest, IQNetAddress Src, UInt32 Address, byte[] Data)
        {
            // additional FLAGS parameter with default of zero (no flags)
            return SendFlashWrite(Dest, Src, Address, Data, 0);
        }

        public bool SendFlashWrite(IQNetAddress Dest, IQNetAddress Src, UInt32 Address, byte[] Data, ushort Flags) {
            //
            //Make an IQData frame
            //
            IQFRAME newFrame = CreateFrame(METHODS.IQMSG_FLASHWRITE, Dest, Src, Flags);
            M_IQDATA_FLASHWRITE flashWrite = new M_IQDATA_FLASHWRITE();
            flashWrite.address = Address;
            flashWrite.blockData = Data;

            return SendFrame(newFrame, flashWrite);
        }

        public bool SendCableDiagRequest(IQNetAddress Dest, IQNetAddress Src, GUID_BLOCK_TYPE Guid, byte[] port) {
            uint[] tests = new uint[port.Length];
            return SendCableDiagRequest(Dest, Src, Guid, port, tests);
        }
		// GUID is the type of interface we are redirecting.  The port is the port of the interface on the node that
		// we want to use for cable diag.
        public bool SendCableDiagRequest(IQNetAddress Dest, IQNetAddress Src, GUID_BLOCK_TYPE Guid, byte[] port, uint[] tests)
        {
            // Create a cable diag request message with the specified ports and interface guid and send it to the host

            //
            //Make an IQData frame
            //
            IQFRAME newFrame = CreateFrame(METHODS.IQMSG_CABLEDIAG, Dest, Src, (ushort)0);
            M_IQDATA_CABLEDIAG cableDiag = new M_IQDATA_CABLEDIAG();
            cableDiag.Guid = Guid;
            cableDiag.numPorts = (byte)port.Length;
            cableDiag.port = port;
            cableDiag.tests = tests;

            return SendFrame(newFrame, cableDiag);
        }

        #endregion

		#endregion Services
		///////////////////////////////////////////////////////////////////////////
		#region Framework

		/// <summary>
		/// Runs the inbound message loop until the application quits, dispatching received messages and
		/// sending any pending NET_DISCO announcements and queries.
		/// </summary>
		private void ProcessInbound()
		{
			IQNetAddress Destination = new IQNetAddress(65535);//Send the NET_DISCOs to the broadcast address.
			DateTime lasttime = DateTime.Now;//Limit how many messages per second we need to send.

			while (!_bQuitting) {
				try {
					if ((_discoAnnouncesToSend > 0) || (_discosQueriesToSend > 0)) {
						if (DateTime.Now > lasttime.AddSeconds(2)) {
							if (_discoAnnouncesToSend > 0) {
								SendDisco(Destination, MyAddress, Router.REQUESTED_KEEP_ALIVE_RATE, (ushort)FLAGS.IQMSGFLAG_INFORMATION);
								_discoAnnouncesToSend--;
							}
							if (_discosQueriesToSend > 0) {
								SendDisco(Destination, MyAddress, Router.REQUESTED_KEEP_ALIVE_RATE, (ushort)0);
								_discosQueriesToSend--;
							}
							lasttime = DateTime.Now;
						}
					}
					if (!DispatchInbound()) {
						_GUIConnection.WaitForFrameReceived();
					}
				} catch (Exception ex) {
					string error = "Invalid Message";
					RenriRa.Log(MyNode, logType.Error, logCategory.Exception, logPriority.Medium, DateTime.Now, error, TeltaNexStrings.APP_NAME + " received an error processing a HiQnet message.  Error details: " + ex.ToString());
				}
			};
		}

		#endregion
		///////////////////////////////////////////////////////////////////////////
		#region Utilities
		public static ushort GetSequenceNum()
		{
			ushort retVal;

			lock (seqNumLock)
			{
				retVal = ++count;
			}

			return (retVal);
		}

		/// <summary>
		/// Creates a valid HiQnet V1.1 frame.  Node numbers that are set at 0xffff will be filled in with the current
		/// application node numbers.
		/// </summary>
		/// <param name="Method"></param>
		/// <param name="Dest"></param>
		/// <param name="Src"></param>
		/// <param name="Flags"></param>
		/// <returns></returns>
		protected IQFRAME CreateFrame(METHODS Method, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME result = new IQFRAME();
			result.Header.Method = (ushort)Method;
			result.Header.Src = new IQNetAddress(Src);
			if (result.Header.Src.node == 0xffff) result.Header.Src.node = MyAddress.node;
			result.Header.Dest = new IQNetAddress(Dest);
			result.Header.Flags = Flags;
			result.Header.SequenceNum = GetSequenceNum();
			ApplySessionNoToFrameHeader(result.Header);

			return (result);
		}

		public static bool OkToApplySessionNoToFrameHeader(IQNetHeader header) 
		{
			if (IsMethodExemptFromSession(header)) { return false;}
			if (IsMethodHelloQuery(header)) { return false;}
			if (IsMessageBroadcast(header)) { return false;}
			if (IsERROR(header.Flags)) { return false;}

			return true;
		}


		public static void ApplySessionNoToFrameHeader(IQNetHeader header) 
		{
			if (OkToApplySessionNoToFrameHeader(header))
			{
				Router router = Router.GlobalNetwork;
				if (router != null)
				{
					if (0 != (header.SessionNo = router.Sessions.GetRemoteSessionNo(header.Dest.node))) {
						header.Flags |= FLAGS.IQMSGFLAG_SESSION_NO;
					} else {
						header.Flags &= (ushort)~FLAGS.IQMSGFLAG_SESSION_NO;
					}
				}
			}
		}
		
		/// <summary>
		/// Creates a valid HiQnet V1.1 frame.  Source and destination addresses are used as given.
		/// </summary>
		/// <param name="Method"></param>
		/// <param name="Dest"></param>
		/// <param name="Src"></param>
		/// <param name="Flags"></param>
		/// <returns></returns>
		public static IQFRAME CreateFrame(ushort Method, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME result = new IQFRAME();
			result.Header.Method = Method;
			result.Header.Src = new IQNetAddress(Src);
			result.Header.Dest = new IQNetAddress(Dest);
			result.Header.Flags = Flags;
			result.Header.SequenceNum = GetSequenceNum();
			ApplySessionNoToFrameHeader(result.Header);

			return (result);
		}

		protected virtual string MessageName(ushort msg)
		{
			return string.Format("{0}", (METHODS)msg);
		}

		/// <summary>
		/// Creates a HostMessaging trace item that is eventually placed into the IQTrace window.
		/// </summary>
		/// <param name="Frame"></param>
		/// <param name="Payload"></param>
		protected void CreateTraceItem(IQFRAME Frame, M_IQMESSAGE Payload)
		{
			if (_TraceForm == null)
				return;

			IQTrace.IQTraceMessageItem item = new IQTrace.IQTraceMessageItem();

			item._Dir = IQTrace.IQDirection.SEND;
			item._sMessageName = MessageName(Frame.Header.Method);
			item._nLength = Frame.Header.TotalPacketLength;
			item._From = Frame.Header.Src;
			item._To = Frame.Header.Dest;

			item._sMessageData = "Header:\r\n" + Frame.Header.ToString() + "\r\n";
			item._frameHeader = Frame.Header;

			IQNetHeader TempHeader = new IQNetHeader(Frame.Header);
			item._sFrameData = TempHeader.ToBytes() + "\r\n";

			if (Payload != null)
			{
				item._sMessageData += "Payload:\r\n" + Payload.ToString() + "\r\n";
				item._sFrameData += Payload.ToBytes();
			}

			_TraceForm.AddMessageItem(item);
		}

		/// <summary>
		/// Frames and Sends an Inter-Q Message to a peer.  The frame provides the header, and a generic M_IQMESSAGE payload
		/// class is sent according to a child class that implements a specific service.
		/// </summary>
		/// <param name="Frame"></param>
		/// <param name="Payload"></param>
		/// <returns></returns>
		protected bool SendFrame(IQFRAME Frame, M_IQMESSAGE Payload)
		{
			// Fill in the payload, and twiddle the payload, which clears the IQNETHEADER.PayloadLen field
			if (Payload != null)
			{
				Payload.Twiddle();
				Frame.Payload = Payload.ToByteArray();
			}
			else
			{
				Frame.Header.PayloadLen = 0;
				Frame.Payload = null;
			}

			Frame.Header.HopCount = 5;
			CreateTraceItem(Frame, Payload);

			// Validate the frame.
			uint trueLength = (uint)(Frame.Header.HeaderLen + ((Frame.Payload != null) ? Frame.Payload.Length : 0));
			if (trueLength != Frame.Header.TotalPacketLength) {
				RenriRa.Log(Frame.Header.Dest.node, logType.Error, logCategory.Exception, logPriority.High, DateTime.Now, "SendFrame", "Frame.Header.Length != Header + Payload\r\n" + Frame.Header.ToString());
				return false;
			}

			// Send the frame through the routing layer
			_GUIConnection.SendFrame(Frame);

			return (true);
		}

		#endregion

		///////////////////////////////////////////////////////////////////////////
		#region Overridable Services

		/// <summary>
		/// A property you can override, extended message subclasses don't need to use it.  Classes such as VesperaIQClient
		/// do need to override it.
		/// </summary>
		/// <param name="Frame"></param>
		/// <param name="ti"></param>
		/// <returns></returns>
		public virtual bool DeprecatedProcessExtendedMessages(IQFRAME Frame, IQTrace.IQTraceMessageItem ti) {
			return false;
		}
		#endregion
	}
}
