using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Management;
using TELTANEX.VALRIBEX.Logger;
using TELTANEX.VALRIBEX.HIDClient;

namespace TELTANEX.VALRIBEX.Networking
{
    public partial class IQMessaging
    {
        #region Event Handlers

        public delegate void ReceiveGetVdListInfoHandler(uint index, int count);
        public delegate void ReceiveSetSvListHandler(uint index, List<UInt16> svLists);
        public delegate void ReceiveGetSvListHandler(uint index, int count);
        public delegate void ReceiveGetSvListInfoHandler(uint index, int count);
        public delegate void ReceiveGetObjectListHandler(uint index, int count);
        public delegate void ReceiveGetObjectListInfoHandler(uint index, int count);
        public delegate void ReceiveSetObjectListHandler(uint index, List<UInt16> objLists);
        public delegate void ReceiveGetVdIoListHandler(uint index, int count);
        public delegate void ReceiveGetVdIoListInfoHandler(uint index, int count);
        public delegate void ReceiveSetVdIoListHandler(uint index, List<UInt16> svLists);
        public delegate void ReceiveGetObjIOListHandler(uint index, int count);
        public delegate void ReceiveGetObjIOListInfoHandler(uint index, int count);
        public delegate void ReceiveSetObjIOListHandler(uint index, List<UInt16> objLists);
        public delegate void ReceiveStoreVenueHandler(uint index);
        public delegate void ReceiveRecallVenueHandler(uint index, UInt16 itemID);
        public delegate void ReceiveGetVenueTableHandler(uint index, byte viewType);
        public delegate void ReceiveGetVenueTableInfoHandler(uint index, byte viewType, int stSize);
        public delegate void ReceiveUnsubscribeEventLogHandler(uint index);
        public delegate void ReceiveRequestEventLogHandler(uint index, byte requestType, int LogListLength);
        public delegate void ReceiveRequestEventLogInfoHandler(uint index, byte requestType, DateTime sTime, DateTime fTime);
        public delegate void HandleCustomMessageHandler(uint index, Dictionary<string, object> payload);
        public delegate void ReceiveStartFlashSessionHandler(uint index, byte bEraseBlocks, int dataLength);
        public delegate void ReceiveEndFlashSessionHandler(uint index, UInt32 crcChecksum);
        public delegate void ReceiveEndFlashSessionInfoHandler(uint index, byte bEraseBlocks, int dataLength, UInt32 crcChecksum);
        public delegate void ReceiveFlashEraseHandler(uint index, UInt32 baseAddress, UInt32 pageAdress);
        public delegate void ReceiveFlashWriteHandler(uint index, UInt32 baseAddress, UInt32 pageAddress, byte[] fileData);


        #endregion // Event Handlers


        #region Event Listeners
        public event ReceiveGetVdListInfoHandler ReceiveGetVdListInfo;
        public event ReceiveSetSvListHandler ReceiveSetSvList;
        public event ReceiveGetSvListHandler ReceiveGetSvList;
        public event ReceiveGetSvListInfoHandler ReceiveGetSvListInfo;
        public event ReceiveGetObjectListHandler ReceiveGetObjectList;
        public event ReceiveGetObjectListInfoHandler ReceiveGetObjectListInfo;
        public event ReceiveSetObjectListHandler ReceiveSetObjectList;
        public event ReceiveGetVdIoListHandler ReceiveGetVdIoList;
        public event ReceiveGetVdIoListInfoHandler ReceiveGetVdIoListInfo;
        public event ReceiveSetVdIoListHandler ReceiveSetVdIoList;
        public event ReceiveGetObjIOListHandler ReceiveGetObjIOList;
        public event ReceiveGetObjIOListInfoHandler ReceiveGetObjIOListInfo;
        public event ReceiveSetObjIOListHandler ReceiveSetObjIOList;
        public event ReceiveStoreVenueHandler ReceiveStoreVenue;
        public event ReceiveRecallVenueHandler ReceiveRecallVenue;
        public event ReceiveGetVenueTableHandler ReceiveGetVenueTable;
        public event ReceiveGetVenueTableInfoHandler ReceiveGetVenueTableInfo;
        public event ReceiveUnsubscribeEventLogHandler ReceiveUnsubscribeEventLog;
        public event ReceiveRequestEventLogHandler ReceiveRequestEventLog;
        public event ReceiveRequestEventLogInfoHandler ReceiveRequestEventLogInfo;
        public event HandleCustomMessageHandler HandleCustomMessage;
        public event ReceiveStartFlashSessionHandler ReceiveStartFlashSession;
        public event ReceiveEndFlashSessionHandler ReceiveEndFlashSession;
        public event ReceiveEndFlashSessionInfoHandler ReceiveEndFlashSessionInfo;
        public event ReceiveFlashEraseHandler ReceiveFlashErase;
        public event ReceiveFlashWriteHandler ReceiveFlashWrite;
        #endregion // Event Listeners

    }
}
