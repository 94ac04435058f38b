using System;
using System.Collections;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// (1.3) Supports multipart messaging for IQ messaging. 
	/// </summary>
	public class MultiPartMessageHandler
	{
		#region Definitions
		public delegate bool MessagePutDelegate(IQFRAME Frame,ConnectionItem ci);
		#endregion

		#region Private Members
		MessagePutDelegate	mpd;
		
		/// <summary>
		/// One pending reassembly per source node, keyed by Src.node, so a node can have only one
		/// multipart message in progress at a time.
		/// </summary>
		Hashtable nodeHash;
		#endregion

		#region Constructor
		/// <summary>
		/// Creates an instance of MultiPartMessage handler. This delegate is used to send the newly created assembled frame to the next layer of the network layer
		/// </summary>
		/// <param name="mpdIn">This Delegate the newly assembled frame to the next layer of the network layer.</param>
		public MultiPartMessageHandler(MessagePutDelegate mpdIn)
		{
			mpd=mpdIn;
			nodeHash=new Hashtable();
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Receives a message from the transport layer
		/// </summary>
		/// <param name="Frame"></param>
		/// <returns></returns>
		public bool HandleMessage(IQFRAME Frame,ConnectionItem ci)
		{
			bool bRtn=true;
			//Check to see if the message is multi-part
			if((Frame.Header.Flags & FLAGS.IQMSGFLAG_MULTIPART)!=0)
			{
				if((Frame.Header.Flags & FLAGS.IQMSGFLAG_ACK)==0 && (Frame.Header.Flags & FLAGS.IQMSGFLAG_ERROR)==0)
				{//ACK/ERROR frames have 0 multipart flags and so do not need to be considered here
					// Fragments from the same source node append to the same entry, in the order
					// they arrive.
					NodeInstance ni=(NodeInstance)nodeHash[Frame.Header.Src.node];
					if(ni==null)
					{
						//No hash value matches this node
						if(Frame.Header.SequenceNum == Frame.Header.MultiStartSeq)
						{	//all first multipart messages must have seq# for this session = this->multistartseq
							ni=new NodeInstance(Frame.Header);
							nodeHash.Add(Frame.Header.Src.node,ni);
						}
						else
						{
							//Discard this message.
							RenriRa.Trace(1,"First message of multipart message missing - this part of message will be discarded");
							throw new NetworkException(NetworkException.CODES.PHY_UNSUPPORTED);
						}
					}

					// Throws if this payload would go past the announced total. The entry then
					// stays in nodeHash.
					ni.addDataToMessage(Frame);
					//Check to see if this is the end of the message
					if(ni.bytesRemaing==0)
					{//This is the last message in the multi-part message send.
						//Patch together the messages.
						IQFRAME iqHrpo=new IQFRAME();
						// The rebuilt frame keeps the first fragment's header. Its
						// MultiBytesRemaining is therefore the full length, and its sequence
						// number is the start sequence.
						iqHrpo.Header = ni.firstHeader;
						iqHrpo.Payload = ni.mpmData;
						//Inform the delegate to send the message up the stack.
						//so we don't ACK our own frame, it seems weird order here but we clearly want to just delete the instance here after we've
						//called our message putdelegate with our newly constructed frame.
						nodeHash.Remove(Frame.Header.Src.node);
						bRtn=mpd.Invoke(iqHrpo,ci);
					}
				}

				//(2.0) need to check if we need to send an ACK for the frame we just received here too
				if((Frame.Header.Flags & FLAGS.IQMSGFLAG_REQACK)!=0)
				{
					//Reply to sender (no payload)
					TELTANEX.VALRIBEX.Networking.IQFRAME iqHrpo = new IQFRAME();
					iqHrpo.Header=new IQNetHeader(Frame.Header);
					iqHrpo.Header.Dest=Frame.Header.Src;
					iqHrpo.Header.Src=Frame.Header.Dest;
					iqHrpo.Header.Flags|=FLAGS.IQMSGFLAG_ACK;
					// The cast is unchecked because ~ promotes the ushort to a negative int, which
					// must be narrowed back.
					iqHrpo.Header.Flags &= unchecked((ushort)~FLAGS.IQMSGFLAG_REQACK);
					IQMessaging.ApplySessionNoToFrameHeader(iqHrpo.Header);
					iqHrpo.Payload = null;
					// This overwrites bRtn, so the caller sees the ACK's send result rather than
					// the result of delivering the rebuilt frame.
					bRtn=mpd.Invoke(iqHrpo,null);
				}
			}
			else
			{
				//Generate an error - this message contained no multiframe message to consider
				RenriRa.Trace(1,"Non multipart message passed to MultiPartMessageHandler");
				throw new NetworkException(NetworkException.CODES.PHY_UNSUPPORTED);
			}
			return bRtn;
		}
		/// <summary>
		/// Sends a multipart message to one node.
		/// </summary>
		/// <param name="net">This router is used to look up the maximum payload of the destination node.</param>
		/// <param name="Frame"></param>
		public bool SendMultipartMessage(Router net,IQFRAME Frame,ConnectionItem sendingCi)
		{
			IQFRAME iqhPro = new IQFRAME();
			iqhPro.Header = new IQNetHeader(Frame.Header);

			//Calculate the size of the messages to send - must be smaller than the transport packet size
			int maxTransportPayload=(int)net.GetNodeMaxPayload(Frame.Header.Dest.node);
			//Patch the header bytes
			iqhPro.Header.Flags |= FLAGS.IQMSGFLAG_MULTIPART;
			// Counts the bytes from this fragment to the end. A 1000-byte payload sent 400 bytes
			// per frame carries 1000, then 600, then 200.
			iqhPro.Header.MultiBytesRemaining = (uint)Frame.Payload.Length;
			// The receiver recognises the first fragment by SequenceNum matching this value.
			iqhPro.Header.MultiStartSeq = iqhPro.Header.SequenceNum;

			//Reduce the number of bytes that we can write per frame to allow for the 
			//larger header - other wise we'll flood the phy layer
			maxTransportPayload-=iqhPro.Header.HeaderLen;

			// A negative value means the header alone is larger than the node's payload limit.
			if(maxTransportPayload < 0)
			{
				throw new NetworkException(NetworkException.CODES.PHY_IO_ERROR);
			}

			// An empty payload sends no frames and returns true.
			for(int i = 0;i < Frame.Payload.Length;i+=maxTransportPayload)
			{
				int msgSize = Math.Min(maxTransportPayload, Frame.Payload.Length - i);
				iqhPro.Payload = new byte[msgSize];
				Buffer.BlockCopy(Frame.Payload,i,iqhPro.Payload,0,msgSize);

				//clone frame since we need to modify each time we re-send for multipart message
				IQFRAME temp = new IQFRAME(iqhPro);
				bool bRtn=mpd.Invoke(temp,sendingCi);
				// Each fragment after the first gets a fresh sequence number, while MultiStartSeq
				// stays fixed.
				iqhPro.Header.SequenceNum = IQMessaging.GetSequenceNum();
				iqhPro.Header.MultiBytesRemaining -= (uint)msgSize;
		
				// By the time a refusal is detected, earlier fragments have already been passed
				// on.
				if(!bRtn)
				{
					//Message was none acceptable to the next layer.
					throw new NetworkException(NetworkException.CODES.PHY_IO_ERROR);
				}	
			}
			return true;
		}
		#endregion
	}

	/// <summary>
	/// A container for holding pending data until a multipart message can be  
	/// flushed from the system.
	/// </summary>
	public class NodeInstance
	{
		/// <summary>
		/// Contains the header for the message that was the source of this message.
		/// </summary>
		public IQNetHeader firstHeader;
		/// <summary>
		/// Contains the pending data for a message
		/// </summary>
		public byte[] mpmData;
		/// <summary>
		/// Contains the current message offset in mpmData.
		/// </summary>
		private int msgOffset;
		/// <summary>
		/// Contains the total number of bytes announced for the message.
		/// </summary>
		private long totalLength;
		/// <summary>
		/// The constructor for the class.
		/// </summary>
		/// <param name="firstHeaderIn">The first header of the message to be sent.</param>
		public NodeInstance(IQNetHeader firstHeaderIn)
		{
			firstHeader=new IQNetHeader(firstHeaderIn);

			// On the first fragment MultiBytesRemaining equals the whole message length.
			totalLength=firstHeader.MultiBytesRemaining;
			mpmData=new byte[0];

			msgOffset = 0;
		}
		/// <summary>
		/// Returns to number of bytes left in the mpmData array.
		/// </summary>
		public int bytesRemaing
		{
			get{return (int)(totalLength-msgOffset);}
		}
		/// <summary>
		/// This method is used to add message data to the pending buffer
		/// </summary>
		/// <param name="frame">This is the frame that contains the data or is the message</param>
		public void addDataToMessage(IQFRAME frame)
		{
			//Some basic sanity check the message should never exceed the initial byte count
			if(totalLength >=(long)frame.Payload.Length+msgOffset)
			{
				int needed=msgOffset+frame.Payload.Length;
				if(needed > mpmData.Length)
				{
					// Doubles capacity but caps it at totalLength, so the finished buffer is
					// exactly the message length. With a total of 1000 and fragments of 400, 400
					// and 200, the buffer grows 400, 800, 1000.
					long capacity=Math.Min(Math.Max((long)needed,(long)mpmData.Length*2),totalLength);
					Array.Resize(ref mpmData,(int)capacity);
				}
				Buffer.BlockCopy(frame.Payload, 0, this.mpmData, msgOffset, frame.Payload.Length);
				msgOffset+=frame.Payload.Length;
			}
			else
			{
				RenriRa.Trace(1,"Multipart message data larger the specified size");
				throw new NetworkException(NetworkException.CODES.PHY_IO_ERROR);//Multipart message data larger the specified size
			}
		}
	}

}
