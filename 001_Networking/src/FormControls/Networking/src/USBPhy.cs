/*
 * Runs a physical-layer stream over a USB HID device. Start walks the device interfaces, opens the
 * one whose vendor and product IDs match the startup parameters, reads its report sizes and sends
 * one feature report. Receive and Send then move bytes through input and output reports, where the
 * second byte of each report gives its payload count. Both getStream overloads return this same
 * instance, so every stream shares one device handle and one read queue. Start must succeed before
 * Receive or Send, because the report lengths come from the capabilities read there.
 */
using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
	/// <summary>
	/// Summary description for USBPhy.
	/// </summary>
	///
	internal class USBPhy:IPhy,IPhyStream
	{
		/// <summary>
		/// Holds the device handles and report capabilities that every other member relies on.
		/// </summary>
		private USBSharp myUSB =new USBSharp();
		/// <summary>
		/// Holds bytes from input reports beyond what a Receive call asked for, so later calls get
		/// them first and in order.
		/// </summary>
		private Queue    _ReadQueue =new Queue();

		private bool _Closing=false;

		public USBPhy()
		{
		}

		#region IPhy Members

		public bool Closing
		{
			get{
				return _Closing;
			}
		}

		public void Start(Hashtable startupParams)
		{
			// Both keys must be present and hold boxed uint values, or these casts throw.
			uint vendorID=(uint)startupParams["VendorID"];
			uint productID=(uint)startupParams["ProductID"];

			myUSB.CT_HidGuid();
			myUSB.CT_SetupDiGetClassDevs();
			// The loop ends when enumeration returns 0 for index i, meaning no more interfaces.
			for (int i=0;
				(myUSB.CT_SetupDiEnumDeviceInterfaces(i) != 0); i++)
			{
				myUSB.CT_SetupDiEnumDeviceInterfaces(i);
				int RequiredSize=0;
				int BufferSize=0;
				// The first call passes a zero buffer size to learn RequiredSize, and the second
				// call uses it.
				myUSB.CT_SetupDiGetDeviceInterfaceDetail(ref RequiredSize, BufferSize);

				BufferSize = RequiredSize;
				myUSB.CT_SetupDiGetDeviceInterfaceDetailx(ref RequiredSize, BufferSize);//OPEN FIRST

				if(myUSB.DevicePathName !="")
				{
					//SET NEXT
					myUSB.CT_SetupDiEnumDeviceInterfaces(i);

					if (myUSB.CT_CreateFile(myUSB.DevicePathName) !=0)
					{
						if(myUSB.CT_HidD_GetAttributes(myUSB.HidHandle)!=0)
						{
							if((myUSB.myHIDD_ATTRIBUTES.VendorID==vendorID)&&(myUSB.myHIDD_ATTRIBUTES.ProductID==productID))
							{
								//DEVICE DETECTED
								myUSB.CT_SetupDiDestroyDeviceInfoList();

								myUSB.CT_HidD_SetNumInputBuffers(myUSB.HidHandle,200);

								int PreparsedData=-1;
								if(myUSB.CT_HidD_GetPreparsedData(myUSB.HidHandle,ref PreparsedData)!=0)
								{
									myUSB.CT_HidP_GetCaps(PreparsedData);
									myUSB.CT_HidD_FreePreparsedData(PreparsedData);

									// Only this path returns normally; any interface that fails a
									// check falls through to the next index.
									if(myUSB.CT_CreateReadFile(myUSB.DevicePathName)!=0)
									{
										byte[] PleaseSend;
										PleaseSend = new byte[6];
										PleaseSend[0]=0x00;
										PleaseSend[1]=0x80;
										PleaseSend[2]=0x25;
										PleaseSend[3]=0x00;
										PleaseSend[4]=0x00;
										PleaseSend[5]=0x03;
										
										myUSB.CT_HidD_SetFeature(myUSB.HidHandle,PleaseSend);
										
										return;
									}
								}
								else
								{
									myUSB.CT_CloseHandle(myUSB.HidHandle);
								}
							}
						}
						else
						{
							myUSB.CT_CloseHandle(myUSB.HidHandle);
						}

					}

				}

			}

			// Reached when no enumerated interface both matched the IDs and opened for reading.
			throw new NetworkException(NetworkException.CODES.NETWORK_USB_DEVICENOTFOUND);
		}

		public void Stop()
		{
			// -1 marks a handle that is not open, the same test isActive uses.
			if(myUSB.HidHandle!=-1)
			{
				myUSB.CT_CloseHandle(myUSB.HidHandle);
				myUSB.CT_CloseReadHandle(myUSB.ReadHandle);
			}
		}

		public bool isActive()
		{
			return(!(myUSB.HidHandle==-1));
		}

		public void Close()
		{
		}

		public IPhyStream getStream(PhyAddress src,PhyAddress dest,int flags,int connectionTimeout)
		{
			return this;
		}

		public IPhyStream getStream(PhyAddress src,PhyAddress dest,int flags, Object protocolPrimative)
		{
			return this;
		}
		#endregion

		#region IPhyStream Members

		
		public int BytesAvailable()
		{
			throw new NetworkException(NetworkException.CODES.PHY_UNSUPPORTED);
		}

		public byte[] Receive(out PhyAddress sender,int nCount,int nTimeout)
		{

			// Current time
			DateTime dTimeout = DateTime.Now.AddMilliseconds( nTimeout );

			byte[] buffer = new byte[nCount];

			sender=new PhyAddress("",0);

			byte[] readData;

			// Timeout is checked only between report reads, and a null return leaves already
			// queued bytes for the next call.
			while( _ReadQueue.Count < nCount ) {   // (1.3)++ Break out if all packets are received
				// Check for timeout
				if(DateTime.Now > dTimeout ) {       // (1.3)++
					return(null);
				}

				readData = new byte[(int)myUSB.myHIDP_CAPS.InputReportByteLength];

				myUSB.CT_ReadFile(readData,readData.Length,nTimeout);
			
				// The low three bits give the data byte count. For example, 0x05 queues
				// readData[2] through readData[6].
				if( (readData[1] & 0x07) != 0x00 ) {
					for (int i=0,j=2;i < (readData[1] & 0x07);i++)
						_ReadQueue.Enqueue(readData[j++]);
				}

			}

			// Bytes beyond nCount stay queued.
			for(int i=0; i < nCount; i++ )
				buffer[i] = (byte)_ReadQueue.Dequeue();

			return(buffer);
		}

		public byte[] Receive(int nCount,int nTimeout)
		{
			PhyAddress sender;
			return(Receive(out sender,nCount,nTimeout));
		}

		public void Send(byte[] Buffer,int nCount,int nTimeout)
		{
			int i=0;

			// Message Length > Max send data size
			while (nCount != 0 ) 
			{
				byte[] SendData;
				SendData = new byte[(int)myUSB.myHIDP_CAPS.OutputReportByteLength];

				// Each report carries at most OutputReportByteLength - 2 payload bytes after a
				// zero byte and a count byte. With a report length of 8 and nCount of 10, the
				// first report carries 6 bytes and the second carries 4, padded with zeros.
				if( nCount >= myUSB.myHIDP_CAPS.OutputReportByteLength - 2 ) 
				{
					SendData[0] =0x00;
					SendData[1] =(byte)(myUSB.myHIDP_CAPS.OutputReportByteLength - 2);
					for(int j=2; j < myUSB.myHIDP_CAPS.OutputReportByteLength; j++ )
					{
						SendData[j] = Buffer[i++];

					}
					nCount -= (int)myUSB.myHIDP_CAPS.OutputReportByteLength - 2;

					myUSB.CT_WriteFile(SendData,SendData.Length);
				} 
				else 
				{
					SendData[0] =0x00;
					SendData[1] =(byte)nCount;
					for(int j=2; j < nCount + 2; j++ )
					{
						SendData[j] = Buffer[i++];
					}
					nCount = 0;

					myUSB.CT_WriteFile(SendData,SendData.Length);				
				}
		   
			}
		}
		#endregion
	}
}
