/*
 * Builds and sends outgoing IQ protocol frames, and manages an optional trace window that logs
 * each frame sent. Most Send methods form overload chains. The shorter forms fill in MyAddress as
 * source and 0 as flags. The longest form calls CreateFrame with a METHODS code, fills a payload
 * object and returns the result of SendFrame. The Info variants of the disco, hello, SV and
 * attribute senders set IQMSGFLAG_INFORMATION. Start creates the meter data container and the
 * ProcessInbound dispatch thread. Stop sets _bQuitting, waits briefly for the thread and disposes
 * the container. Trace state is split between _bNetworkTrace and _TraceForm.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using System.Collections;
using System.Diagnostics;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.AccessControl;


using System.Net.NetworkInformation;



namespace TELTANEX.VALRIBEX.Networking
{
	public partial class IQMessaging
    {		
		                                                             
        #region Events
		/// <summary>
		/// Handlers of this event receive the whole IQFRAME, header and payload, unlike
		/// ReceiveACKHandler, which gets only the header.
		/// </summary>
		public delegate void ReceiveCableDiagInfoHandler(IQFRAME inFrame);
		public event ReceiveCableDiagInfoHandler ReceiveCableDiagInfo;

		/// <summary>
		/// Handlers receive only the IQNetHeader of the acknowledged message, not a full frame.
		/// </summary>
		public delegate void ReceiveACKHandler(IQNetHeader Header);
		public event ReceiveACKHandler ReceiveACK;
        #endregion

		// local vars
		private int						_discosQueriesToSend = 5;
		/// <summary>
		/// Both disco counters start at 5. Start overwrites them, but only on the call that
		/// actually creates the dispatch thread; the one-argument Start passes 5 and 5.
		/// </summary>
		private int						_discoAnnouncesToSend = 5;
        
		/// <summary>
		/// Stores the GUI connection used by MyAddress, MyNode and SendCustomMessage, and the
		/// synchronizer. It also publishes this instance through GlobalMessaging. The aci argument
		/// is not kept here.
		/// </summary>
		public IQMessaging( ISynchronizeInvoke syncObject, Router.GUIConnection gc, AccessControlInfo aci ) 
		{
			_GUIConnection = gc;
			_Synchronizer = syncObject;
			GlobalMessaging = this;
		}

		/// <summary>
		/// if tracing network traffic (which is default) use this method to create an iqtrace object and show it.
		/// </summary>
		public void StartNetworkTrace(IntPtr parentHWnd )
		{
			// A second call while tracing is on returns at once, so it neither re-shows nor
			// re-parents the form.
			if (_bNetworkTrace)
				return;
			_bNetworkTrace = true;
			// The form is created, hooked to the Closed handler and re-parented only when none
			// exists; an existing form is just shown again.
			if(_TraceForm == null )
			{
				_TraceForm = new IQTrace();
				_TraceForm.Closed += new EventHandler(_TraceForm_Closed);
				// Parents the trace window to the caller's window handle. The NetworkTrace setter
				// creates its form without this step.
				WindowWrapper.SetParent(_TraceForm.Handle, parentHWnd );
			}
			_TraceForm.Show();
		}
		/// <summary>
		/// Runs when the user or code closes the trace form. It drops the reference and clears the
		/// flag so that AddTraceItem and AddTraceString stop writing to the closed window.
		/// </summary>
		private void _TraceForm_Closed(object sender, EventArgs e)
		{
			_TraceForm = null;
			_bNetworkTrace = false;
		}
		/// <summary>
		/// you can disable tracing network traffic and close the trace view.
		/// </summary>
		public void StopNetworkTrace()
		{
			// Does nothing if tracing is already off, even if a form reference still exists.
			if (!_bNetworkTrace)
				return;
			// Clears the reference right after Close, so later trace calls see no form and skip
			// their work.
			if(_TraceForm != null )
			{
				_TraceForm.Close();
			    _TraceForm = null;
			}
			_bNetworkTrace = false;
		}

		/// <summary>
		/// this adds the trace item to the view, if tracing is turned on.
		/// </summary>
		/// <param name="Frame">iqframe to add</param>
		public void AddTraceItem(IQFRAME Frame )
		{
			// Only the presence of _TraceForm is checked, not _bNetworkTrace; with no form, the
			// method builds nothing and returns.
			IQTrace.IQTraceMessageItem traceItem = null;
			if( _TraceForm != null )
			{
				traceItem = new IQTrace.IQTraceMessageItem();
				traceItem._Dir = IQTrace.IQDirection.SEND;
				// Every item built here is marked SEND, because this partial class logs frames on
				// the way out.
				traceItem._sMessageName = MessageName(Frame.Header.Method);
				traceItem._nLength = Frame.Header.TotalPacketLength;
				traceItem._From = Frame.Header.Src;
				traceItem._To = Frame.Header.Dest;
				traceItem._frameHeader = Frame.Header;
				// The readable text holds only the header's ToString output; payload bytes go into
				// _sFrameData as hex.
				traceItem._sMessageData = "Header:\r\n" + Frame.Header.ToString() + "\r\n";
				// Copies the header into a fresh IQNetHeader and uses its ToBytes output as the
				// start of the raw frame text.
				IQNetHeader hdr = new IQNetHeader(Frame.Header);
				traceItem._sFrameData =  hdr.ToBytes();
				// A null payload leaves _sFrameData as the header dump alone, with no trailing
				// line break.
				if(Frame.Payload != null)
				{
					traceItem._sFrameData += "\r\n"; 
					// Appends each payload byte as two upper-case hex digits and a space. For
					// example, bytes 0x0A and 0xFF append "0A FF ".
					foreach(byte theByte in Frame.Payload )
					{
                       // The string grows one byte at a time, so the time to build it rises with
                       // payload size, on every traced send.
                       traceItem._sFrameData += String.Format("{0:X2} ", theByte) ;
					}
				}
				// Hands the finished item to the trace form for display.
				_TraceForm.AddMessageItem(traceItem);			
			}
		}

		/// <summary>
		/// if tracing can add any string to the view, may be useful in debugging.
		/// </summary>
		/// <param name="Message">string to add</param>
		public void AddTraceString(string Message)
		{
			// Silently ignored when no trace form exists.
			if(_TraceForm != null )
			{
				_TraceForm.AddString(Message);
			}
		}
		/// <summary>
		/// you can can tell if the messaging componenet is tracing.
		/// </summary>
		public bool NetworkTrace
		{
			get
			{
				return _bNetworkTrace;
			}
			set
			{
				// Setting the current value is a no-op, so re-enabling does not re-show the form.
				if(_bNetworkTrace == value)
					return;

				_bNetworkTrace = value;
				// Turning tracing on creates the form if needed and shows it. Unlike
				// StartNetworkTrace, it does not call WindowWrapper.SetParent.
				if (value)
				{
					if (_TraceForm == null) 
					{
						_TraceForm = new IQTrace();
						_TraceForm.Closed += new EventHandler(_TraceForm_Closed);
					}
					_TraceForm.Show();
				}
				else
				{
					// Turning tracing off closes any form and always clears the reference
					// afterwards.
					if (_TraceForm != null) 
					{
						_TraceForm.Close();
					}
					_TraceForm = null;
				}
			}
		}

        /// <summary>
		/// this allows you to get to the trace form if you want to do somethind eg. persist it.
		/// </summary>
		public  IQTrace TraceForm
		{
			// May return null when tracing is off or the form has been closed.
			get
			{
				return _TraceForm;
			}
		}

		/// <summary>
		/// Uses 5 for both the disco announce count and the disco query count.
		/// </summary>
		public void Start(int meterSubscriptionRate)
		{
			Start(meterSubscriptionRate, 5, 5);
		}

		/// <summary>
		/// Order matters here. The meter container, subscription rate and _bQuitting are set before
		/// the thread check. A call while a dispatch thread exists therefore still replaces the
		/// container and rate, but returns before the disco counts change.
		/// </summary>
		public void Start(int meterSubscriptionRate, int discoAnnouncestoSend, int discoQueriesToSend)
		{
			// The container is built with this instance, so it must exist before the dispatch
			// thread starts.
			_meterDataContainer = new MeterDataContainer(this);
			_meterSubscriptionRate = meterSubscriptionRate;
			this._bQuitting = false;
			// start dispatching thread
			if (_DispatchThread != null)
				return;
			// The disco counts are stored before the thread starts, so ProcessInbound sees them
			// from its first pass.
			_discoAnnouncesToSend = discoAnnouncestoSend;
			_discosQueriesToSend = discoQueriesToSend;
			// The thread runs ProcessInbound and is named "DispatchThread", which is how it
			// appears in a debugger.
			_DispatchThread = new Thread(new ThreadStart(ProcessInbound));
			_DispatchThread.Name = "DispatchThread";
			_DispatchThread.Start();
		}

		/// <summary>
		/// Returns at once if Start has not created a thread, so the meter container is left
		/// untouched in that case.
		/// </summary>
		public void Stop()
		{
			if(_DispatchThread == null)
				return;

			// Sets the shared quit flag before joining, so the dispatch thread can see it while
			// Stop waits.
			_bQuitting = true;
			// Waits at most 1000 ms. The reference is then dropped whether or not the thread has
			// finished.
			_DispatchThread.Join(1000);
			_DispatchThread = null;	
			// The container is disposed only after the join attempt, so work still running on the
			// dispatch thread has had up to a second to finish with it.
			_meterDataContainer.Dispose();
			_meterDataContainer = null;
		}

				
		/// <summary>
		/// Forwards to the meter container.
		/// </summary>
		public void ProcessSVsIntoStorage()
		{
			// Does nothing before Start or after Stop, when the container is null.
			if (_meterDataContainer != null)
			{
				_meterDataContainer.ProcessSVsIntoStorage();
			}

		}

		/// <summary>
		/// this gets the iqNetAddress of the host, the machine running this code.
		/// </summary>
		public IQNetAddress MyAddress
		{
			// Builds a new IQNetAddress on each read, using the first entry of the GUI connection
			// as the node and 0 as the second field.
			get
			{
				// Callers get a separate object each time, so changing it does not alter later
				// MyAddress values.
				return new IQNetAddress(_GUIConnection[0], 0);
			}
		}

 
		

        /// <summary>
        /// Returns the same _GUIConnection[0] value that MyAddress uses as its node.
        /// </summary>
        public ushort MyNode
        {
            get { return _GUIConnection[0]; }
        }


		/// <summary>
		/// Sends a frame the caller built, skipping CreateFrame and SendFrame. It goes straight to
		/// _GUIConnection.SendFrame after tracing, and returns no success value.
		/// </summary>
		public void SendCustomMessage(IQFRAME Frame)
		{
			// PayloadLen is always rewritten from the actual payload, 0 for null, so a caller's
			// stale value is replaced before the total length is read.
			if(Frame.Payload == null)
				Frame.Header.PayloadLen = 0;
			else
				Frame.Header.PayloadLen = (uint) Frame.Payload.Length;
			// A total length over 64000 is only logged at INFO level; the frame is still traced
			// and sent.
			if(Frame.Header.TotalPacketLength > 64000)
				 RenriRa.Trace( LogLevel.INFO, "Custom Message is sending a frame with Header Len > 64000");
			
			// trace here!
			AddTraceItem(Frame);
			// sent the packet
			_GUIConnection.SendFrame(Frame);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendDisco(IQNetAddress Dest, ushort RequestedKeepAliveRate)
		{
			return SendDisco(Dest, MyAddress, RequestedKeepAliveRate, 0);
		}

		/// <summary>
		/// Uses 0 flags with a caller-given source.
		/// </summary>
		public bool SendDisco(IQNetAddress Dest, IQNetAddress Src, ushort RequestedKeepAliveRate)
		{
			return SendDisco(Dest, Src, RequestedKeepAliveRate, 0);
		}

		/// <summary>
		/// use this to search for nodes on the subnet, may be a ME, repeater or LE. You can optionally send other
		/// flags in this specialized disco packet
		/// </summary>
		public bool SendDisco(IQNetAddress Dest, IQNetAddress Src, ushort RequestedKeepAliveRate, ushort Flags)
		{
			// The disco payload carries the source node and the requested keep-alive period.
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_DISCO, Dest, Src, Flags);
			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = Src.node;
			disco.KeepAlivePeriod = RequestedKeepAliveRate;
			return SendFrame(frame, disco);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 extra flags.
		/// </summary>
		public bool SendDiscoInfo(IQNetAddress Dest, ushort RequestedKeepAliveRate)
		{
			return SendDiscoInfo(Dest, MyAddress, RequestedKeepAliveRate, 0);
		}

		public bool SendDiscoInfo(IQNetAddress Dest, ushort RequestedKeepAliveRate, IQNetAddress Src)
		{
			return SendDiscoInfo(Dest, Src, RequestedKeepAliveRate, 0);
		}

		/// <summary>
		/// Adds IQMSGFLAG_INFORMATION to the given flags and sends the same disco payload as
		/// SendDisco. For example, Flags 0 becomes just the information flag.
		/// </summary>
		public bool SendDiscoInfo(IQNetAddress Dest, IQNetAddress Src, ushort RequestedKeepAliveRate, ushort Flags)
		{
			// The OR keeps any flags the caller passed and adds the information bit.
			return SendDisco(Dest, Src, RequestedKeepAliveRate, (ushort)(Flags | FLAGS.IQMSGFLAG_INFORMATION));
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendDiscoFailSafe(IQNetAddress Dest)
		{
			return SendDiscoFailSafe(Dest, MyAddress, 0);
		}

		public bool SendDiscoFailSafe(IQNetAddress Dest, IQNetAddress Src)
		{
			return SendDiscoFailSafe(Dest, Src, 0);
		}

		/// <summary>
		/// Same method code and payload type as SendDisco, but KeepAlivePeriod is never assigned,
		/// so it keeps the payload's default.
		/// </summary>
		public bool SendDiscoFailSafe(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			// Uses the same IQMSG_DISCO method code as SendDisco; only the payload contents
			// differ.
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_DISCO, Dest, Src, Flags);
			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			// Only the source node is filled in the payload.
			disco.Node = Src.node;
			return SendFrame(frame, disco);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 extra flags.
		/// </summary>
		public bool SendDiscoFailSafeInfo(IQNetAddress Dest)
		{
			return SendDiscoFailSafeInfo(Dest, MyAddress, 0);
		}

		public bool SendDiscoFailSafeInfo(IQNetAddress Dest, IQNetAddress Src)
		{
			return SendDiscoFailSafeInfo(Dest, Src, 0);
		}

		/// <summary>
		/// Sends a fail-safe disco with IQMSGFLAG_INFORMATION added to the caller's flags.
		/// </summary>
		public bool SendDiscoFailSafeInfo(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			// The OR keeps the caller's bits.
			return SendDiscoFailSafe(Dest, Src, (ushort)(Flags | FLAGS.IQMSGFLAG_INFORMATION));
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendGetNetworkInfoRequest(GUID_BLOCK_TYPE Guid, IQNetAddress Dest)
		{
			return SendGetNetworkInfoRequest(Guid, Dest, MyAddress, 0);
		}

		public bool SendGetNetworkInfoRequest(GUID_BLOCK_TYPE Guid, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendGetNetworkInfoRequest(Guid, Dest, Src, 0);
		}

		/// <summary>
		/// Request form: the payload carries only the GUID, with no interface data.
		/// </summary>
		public bool SendGetNetworkInfoRequest(GUID_BLOCK_TYPE Guid, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			// Uses the same method code as SendGetNetworkInfo; the flags and payload type tell the
			// two apart.
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_GETNETWORKINFO, Dest, Src, Flags);
			M_IQDATA_GETNETWORKINFO request = new M_IQDATA_GETNETWORKINFO();
			request.Guid = Guid;
			return SendFrame(frame, request);
		}

		/// <summary>
		/// The short forms default Flags to IQMSGFLAG_INFORMATION, not 0.
		/// </summary>
		public bool SendGetNetworkInfo(GUID_BLOCK_TYPE Guid, ArrayList NetworkInfoData, IQNetAddress Dest)
		{
			// The information flag is passed in as the Flags value, not OR-ed in.
			return SendGetNetworkInfo(Guid, NetworkInfoData, Dest, MyAddress, FLAGS.IQMSGFLAG_INFORMATION);
		}

		public bool SendGetNetworkInfo(GUID_BLOCK_TYPE Guid, ArrayList NetworkInfoData, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendGetNetworkInfo(Guid, NetworkInfoData, Dest, Src, FLAGS.IQMSGFLAG_INFORMATION);
		}

		/// <summary>
		/// This full form sends the caller's Flags unchanged. Callers passing their own flags must
		/// include IQMSGFLAG_INFORMATION themselves if they want it.
		/// </summary>
		public bool SendGetNetworkInfo(GUID_BLOCK_TYPE Guid, ArrayList NetworkInfoData, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			// Builds the same IQMSG_GETNETWORKINFO frame as the request.
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_GETNETWORKINFO, Dest, Src, Flags);
			M_IQINFO_GETNETWORKINFO info = new M_IQINFO_GETNETWORKINFO();
			info.Guid = Guid;
			info.networkInfoInterfaces = NetworkInfoData;
			return SendFrame(frame, info);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendSetProxy(IQNetAddress Dest)
		{
			return SendSetProxy(Dest, MyAddress, 0);
		}

		public bool SendSetProxy(IQNetAddress Dest, IQNetAddress Src)
		{
			return SendSetProxy(Dest, Src, 0);
		}

		/// <summary>
		/// Sends IQMSG_SET_PROXY and reuses the disco payload type to carry the source node.
		/// </summary>
		public bool SendSetProxy(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_SET_PROXY, Dest, Src, Flags);
			// Only Node is set; KeepAlivePeriod keeps the payload's default.
			M_IQDATA_DISCO disco = new M_IQDATA_DISCO();
			disco.Node = Src.node;
			return SendFrame(frame, disco);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendRequestAddress(ushort Address, IQNetAddress Dest)
		{
			return SendRequestAddress(Address, Dest, MyAddress, 0);
		}

		public bool SendRequestAddress(ushort Address, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendRequestAddress(Address, Dest, Src, 0);
		}

		/// <summary>
		/// The payload carries the single node address being asked about.
		/// </summary>
		public bool SendRequestAddress(ushort Address, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_REQUESTADDRESS, Dest, Src, Flags);
			M_IQDATA_REQUESTADDRESS request = new M_IQDATA_REQUESTADDRESS();
			request.Address = Address;
			return SendFrame(frame, request);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendAddressUsed(IQNetAddress Dest)
		{
			return SendAddressUsed(Dest, MyAddress, 0);
		}

		public bool SendAddressUsed(IQNetAddress Dest, IQNetAddress Src)
		{
			return SendAddressUsed(Dest, Src, 0);
		}

		/// <summary>
		/// Sends a header-only message.
		/// </summary>
		public bool SendAddressUsed(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_ADDRESSUSED, Dest, Src, Flags);
			// A null payload is passed to SendFrame, so this message has no payload object.
			return SendFrame(frame, null);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendSetAddress(byte[] SerialNr, ushort NewNode, NETWORK_ID NetID, INetInfo NetInfo, IQNetAddress Dest)
		{
			return SendSetAddress(SerialNr, NewNode, NetID, NetInfo, Dest, MyAddress, 0);
		}

		public bool SendSetAddress(byte[] SerialNr, ushort NewNode, NETWORK_ID NetID, INetInfo NetInfo, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			// Packs serial number, new node, network ID and net info into one payload.
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_SETADDRESS, Dest, Src, Flags);
			M_IQDATA_SETADDRESS setAddress = new M_IQDATA_SETADDRESS();
			// Copies the serial array so later changes by the caller do not reach the queued
			// payload. A null SerialNr throws here, before anything is sent.
			setAddress.SerialNumber = (byte[])SerialNr.Clone();
			setAddress.Node = NewNode;
			// The cast keeps only the low 8 bits of the NETWORK_ID value.
			setAddress.NetworkID = (byte)NetID;
			setAddress.NetInfo = NetInfo;
			return SendFrame(frame, setAddress);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendGoodbye(IQNetAddress Dest)
		{
			return SendGoodbye(Dest, MyAddress, 0);
		}

		public bool SendGoodbye(IQNetAddress Dest, IQNetAddress Src)
		{
			return SendGoodbye(Dest, Src, 0);
		}

		/// <summary>
		/// The payload repeats the source node as the address that is leaving.
		/// </summary>
		public bool SendGoodbye(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_GOODBYE, Dest, Src, Flags);
			M_IQDATA_GOODBYE goodbye = new M_IQDATA_GOODBYE();
			// Taken from Src, not Dest, so a custom source changes which node is announced.
			goodbye.address = Src.node;
			return SendFrame(frame, goodbye);
		}

		/// <summary>
		/// Always sent from MyAddress with only IQMSGFLAG_GUARANTEED set; there is no overload for
		/// other sources or flags.
		/// </summary>
		public bool SendHello(IQNetAddress dest, ushort sessionNo)
		{
			// The guaranteed flag is fixed for hello.
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_HELLO, dest, MyAddress, FLAGS.IQMSGFLAG_GUARANTEED);
			M_IQDATA_HELLO hello = new M_IQDATA_HELLO();
			hello.sessionNo = sessionNo;
			return SendFrame(frame, hello);
		}

		/// <summary>
		/// Reply form of hello. The header carries the remote session number and the payload
		/// carries the local one.
		/// </summary>
		public bool SendHelloInfo(IQNetAddress dest, ushort localSessionNo, ushort remoteSessionNo)
		{
			// Sets guaranteed, information and session-number flags together. The session-number
			// flag marks that Header.SessionNo is set.
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_HELLO, dest, MyAddress,
				(ushort)(FLAGS.IQMSGFLAG_GUARANTEED | FLAGS.IQMSGFLAG_INFORMATION | FLAGS.IQMSGFLAG_SESSION_NO));
			// Set after CreateFrame, so it is not overwritten by frame creation.
			frame.Header.SessionNo = remoteSessionNo;
			M_IQDATA_HELLO hello = new M_IQDATA_HELLO();
			// The local session number goes into the payload, mirroring what SendHello sends.
			hello.sessionNo = localSessionNo;
			return SendFrame(frame, hello);
		}

		/// <summary>
		/// Has no shorter overloads; all five arguments are required.
		/// </summary>
		public bool SendHiQnetBridging(ushort time, GUID_BLOCK_TYPE guid, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			// A null GUID returns false without building or sending a frame.
			if (guid == null)
				return false;
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_HIQNET_BRIDGING, Dest, Src, Flags);
			M_IQDATA_HIQNET_BRIDGING bridging = new M_IQDATA_HIQNET_BRIDGING();
			bridging.time = time;
			bridging.Guid = guid;
			return SendFrame(frame, bridging);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvSet(SV_DATA_VAL[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvSet(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvSet(SV_DATA_VAL[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvSet(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Each full SV or attribute sender below copies the caller's array with Clone. This is a
		/// shallow copy: the array is new, but reference-type elements would still be shared.
		/// </summary>
		public bool SendMultiSvSet(SV_DATA_VAL[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVSET, Dest, Src, Flags);
			M_IQDATA_MULTISVSET data = new M_IQDATA_MULTISVSET();
			// A null SvList throws here, before any frame is sent.
			data.SvList = (SV_DATA_VAL[])SvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiObjectSvSet(OBJ_SV_LIST[] ObjSvList, IQNetAddress Dest)
		{
			return SendMultiObjectSvSet(ObjSvList, Dest, MyAddress, 0);
		}

		public bool SendMultiObjectSvSet(OBJ_SV_LIST[] ObjSvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiObjectSvSet(ObjSvList, Dest, Src, 0);
		}

		/// <summary>
		/// Same pattern with a list of per-object SV lists.
		/// </summary>
		public bool SendMultiObjectSvSet(OBJ_SV_LIST[] ObjSvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTIOBJECTSVSET, Dest, Src, Flags);
			M_IQDATA_MULTIOBJECTSVSET data = new M_IQDATA_MULTIOBJECTSVSET();
			// Shallow copy of the outer array.
			data.ObjSvList = (OBJ_SV_LIST[])ObjSvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvSetPercent(SV_DATA_PERCENT[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvSetPercent(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvSetPercent(SV_DATA_PERCENT[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvSetPercent(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Percent form of the multi-SV set, with its own method code and payload type.
		/// </summary>
		public bool SendMultiSvSetPercent(SV_DATA_PERCENT[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVSETPERCENT, Dest, Src, Flags);
			M_IQDATA_MULTISVSETPERCENT data = new M_IQDATA_MULTISVSETPERCENT();
			data.SvList = (SV_DATA_PERCENT[])SvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGet(ushort[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvGet(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGet(ushort[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGet(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Request form: it sends only SV IDs; the values come back in the Info reply.
		/// </summary>
		public bool SendMultiSvGet(ushort[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGET, Dest, Src, Flags);
			M_IQDATA_MULTISVGET data = new M_IQDATA_MULTISVGET();
			data.SvList = (ushort[])SvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGetInfo(SV_DATA_VAL[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvGetInfo(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGetInfo(SV_DATA_VAL[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGetInfo(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Reply to a multi-SV get, carrying IDs with values. The information flag is always added
		/// on top of the caller's flags.
		/// </summary>
		public bool SendMultiSvGetInfo(SV_DATA_VAL[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGET, Dest, Src, Flags);
			// OR-ed after CreateFrame, so it is set whatever Flags held.
			frame.Header.Flags |= FLAGS.IQMSGFLAG_INFORMATION;
			M_IQINFO_MULTISVGET info = new M_IQINFO_MULTISVGET();
			info.SvList = (SV_DATA_VAL[])SvList.Clone();
			return SendFrame(frame, info);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGetPercent(ushort[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvGetPercent(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGetPercent(ushort[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGetPercent(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Request form of the percent get, sending only SV IDs.
		/// </summary>
		public bool SendMultiSvGetPercent(ushort[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGETPERCENT, Dest, Src, Flags);
			M_IQDATA_MULTISVGETPERCENT data = new M_IQDATA_MULTISVGETPERCENT();
			data.SvList = (ushort[])SvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGetPercentInfo(SV_DATA_PERCENT[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvGetPercentInfo(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGetPercentInfo(SV_DATA_PERCENT[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGetPercentInfo(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Reply form of the percent get, with the information flag forced on.
		/// </summary>
		public bool SendMultiSvGetPercentInfo(SV_DATA_PERCENT[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGETPERCENT, Dest, Src, Flags);
			// Forced after frame creation, as in the other Info senders.
			frame.Header.Flags |= FLAGS.IQMSGFLAG_INFORMATION;
			M_IQINFO_MULTISVGETPERCENT info = new M_IQINFO_MULTISVGETPERCENT();
			info.SvList = (SV_DATA_PERCENT[])SvList.Clone();
			return SendFrame(frame, info);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGetValueString(ushort[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvGetValueString(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGetValueString(ushort[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGetValueString(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Uses IQMSG_MULTISVGETVALUESTRING as the method code, with the ID list placed in an
		/// M_IQDATA_MULTISVGETPERCENT payload.
		/// </summary>
		public bool SendMultiSvGetValueString(ushort[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGETVALUESTRING, Dest, Src, Flags);
			// This payload type is shared with SendMultiSvGetPercent; only the method code
			// differs.
			M_IQDATA_MULTISVGETPERCENT data = new M_IQDATA_MULTISVGETPERCENT();
			data.SvList = (ushort[])SvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGetValueStringInfo(SV_DATA_STRING[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvGetValueStringInfo(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGetValueStringInfo(SV_DATA_STRING[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGetValueStringInfo(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Reply form carrying SV values as strings, with the information flag forced on.
		/// </summary>
		public bool SendMultiSvGetValueStringInfo(SV_DATA_STRING[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGETVALUESTRING, Dest, Src, Flags);
			// Forced regardless of the Flags argument.
			frame.Header.Flags |= FLAGS.IQMSGFLAG_INFORMATION;
			M_IQINFO_MULTISVGETVALUESTRING info = new M_IQINFO_MULTISVGETVALUESTRING();
			info.SvList = (SV_DATA_STRING[])SvList.Clone();
			return SendFrame(frame, info);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvBump(SV_DATA_VAL[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvBump(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvBump(SV_DATA_VAL[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvBump(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Bump form of the multi-SV message, with the same SV_DATA_VAL list shape as the set.
		/// </summary>
		public bool SendMultiSvBump(SV_DATA_VAL[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVBUMP, Dest, Src, Flags);
			M_IQDATA_MULTISVBUMP data = new M_IQDATA_MULTISVBUMP();
			data.SvList = (SV_DATA_VAL[])SvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvBumpPercent(SV_DATA_PERCENT[] SvList, IQNetAddress Dest)
		{
			return SendMultiSvBumpPercent(SvList, Dest, MyAddress, 0);
		}

		public bool SendMultiSvBumpPercent(SV_DATA_PERCENT[] SvList, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvBumpPercent(SvList, Dest, Src, 0);
		}

		/// <summary>
		/// Percent form of the bump message.
		/// </summary>
		public bool SendMultiSvBumpPercent(SV_DATA_PERCENT[] SvList, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVBUMPPERCENT, Dest, Src, Flags);
			M_IQDATA_MULTISVBUMPPERCENT data = new M_IQDATA_MULTISVBUMPPERCENT();
			data.SvList = (SV_DATA_PERCENT[])SvList.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGetAttributes(MULTI_ATTRIB_LIST_DATA[] Attributes, IQNetAddress Dest)
		{
			return SendMultiSvGetAttributes(Attributes, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGetAttributes(MULTI_ATTRIB_LIST_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGetAttributes(Attributes, Dest, Src, 0);
		}

		/// <summary>
		/// Request form: it sends the attribute list entries of type MULTI_ATTRIB_LIST_DATA.
		/// </summary>
		public bool SendMultiSvGetAttributes(MULTI_ATTRIB_LIST_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGETATTRIBUTES, Dest, Src, Flags);
			M_IQDATA_MULTISVGETATTRIBUTES data = new M_IQDATA_MULTISVGETATTRIBUTES();
			data.Attributes = (MULTI_ATTRIB_LIST_DATA[])Attributes.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvGetAttributesInfo(MULTI_ATTRIB_LIST_INFO[] attributes, IQNetAddress Dest)
		{
			return SendMultiSvGetAttributesInfo(attributes, Dest, MyAddress, 0);
		}

		public bool SendMultiSvGetAttributesInfo(MULTI_ATTRIB_LIST_INFO[] attributes, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvGetAttributesInfo(attributes, Dest, Src, 0);
		}

		/// <summary>
		/// Reply form using MULTI_ATTRIB_LIST_INFO entries, with the information flag forced on.
		/// </summary>
		public bool SendMultiSvGetAttributesInfo(MULTI_ATTRIB_LIST_INFO[] attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVGETATTRIBUTES, Dest, Src, Flags);
			frame.Header.Flags |= FLAGS.IQMSGFLAG_INFORMATION;
			M_IQINFO_MULTISVGETATTRIBUTES info = new M_IQINFO_MULTISVGETATTRIBUTES();
			info.Attributes = (MULTI_ATTRIB_LIST_INFO[])attributes.Clone();
			return SendFrame(frame, info);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendMultiSvSetAttributes(MULTI_ATTRIB_LIST_INFO[] Attributes, IQNetAddress Dest)
		{
			return SendMultiSvSetAttributes(Attributes, Dest, MyAddress, 0);
		}

		public bool SendMultiSvSetAttributes(MULTI_ATTRIB_LIST_INFO[] Attributes, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendMultiSvSetAttributes(Attributes, Dest, Src, 0);
		}

		/// <summary>
		/// Uses the same MULTI_ATTRIB_LIST_INFO entry type as the get-attributes reply, but its own
		/// method code and no forced flag.
		/// </summary>
		public bool SendMultiSvSetAttributes(MULTI_ATTRIB_LIST_INFO[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVSETATTRIBUTES, Dest, Src, Flags);
			M_IQDATA_MULTISVSETATTRIBUTES data = new M_IQDATA_MULTISVSETATTRIBUTES();
			data.Attributes = (MULTI_ATTRIB_LIST_INFO[])Attributes.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendGetAttributes(ushort[] Attributes, IQNetAddress Dest)
		{
			return SendGetAttributes(Attributes, Dest, MyAddress, 0);
		}

		public bool SendGetAttributes(ushort[] Attributes, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendGetAttributes(Attributes, Dest, Src, 0);
		}

		/// <summary>
		/// Request form that sends only attribute IDs, stored in the payload's AIDs field.
		/// </summary>
		public bool SendGetAttributes(ushort[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_GETATTRIBUTES, Dest, Src, Flags);
			M_IQDATA_GETATTRIBUTES data = new M_IQDATA_GETATTRIBUTES();
			data.AIDs = (ushort[])Attributes.Clone();
			return SendFrame(frame, data);
		}

		/// <summary>
		/// Uses MyAddress as source and 0 flags.
		/// </summary>
		public bool SendGetAttributesInfo(ATTRIB_DATA[] Attributes, IQNetAddress Dest)
		{
			return SendGetAttributesInfo(Attributes, Dest, MyAddress, 0);
		}

		public bool SendGetAttributesInfo(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src)
		{
			return SendGetAttributesInfo(Attributes, Dest, Src, 0);
		}

		/// <summary>
		/// Reply form carrying ATTRIB_DATA entries under the same method code as the request.
		/// </summary>
		public bool SendGetAttributesInfo(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
		{
			IQFRAME frame = this.CreateFrame(METHODS.IQMSG_GETATTRIBUTES, Dest, Src, Flags);
			// The added information flag is what separates this reply from the request, since both
			// use IQMSG_GETATTRIBUTES.
			frame.Header.Flags |= FLAGS.IQMSGFLAG_INFORMATION;
			M_IQINFO_GETATTRIBUTES info = new M_IQINFO_GETATTRIBUTES();
			info.Attributes = (ATTRIB_DATA[])Attributes.Clone();
			return SendFrame(frame, info);
		}
		
	}
}
