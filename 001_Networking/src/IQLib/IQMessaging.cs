/*
 * Declares, for the IQMessaging partial class, one delegate type and one public event per kind of
 * received message, so callers subscribe only to the messages they handle. Each event uses the
 * delegate of matching name declared above. Being field-like, an event stays null until a handler
 * is attached with += and can be raised only from code inside the class. Most signatures end with
 * the destination address, the source address and a ushort flags value; the custom-message and
 * end-flash-session-info delegates are the exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Management;

namespace TELTANEX.VALRIBEX.Networking
{
    public partial class IQMessaging
    {
        #region Event Handlers

        /// <summary>
        /// Of the list-info delegates, only this one carries a workgroup path string ahead of its
        /// data array.
        /// </summary>
        public delegate void ReceiveGetVdListInfoHandler(string WorkgroupPath, VD_DATA[] Vds, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// This shape matches ReceiveGetSvListInfoHandler exactly, so one method can be attached to
        /// both events.
        /// </summary>
        public delegate void ReceiveSetSvListHandler(SV_LIST_DATA[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// Carries no payload at all, only the destination, source and flags.
        /// </summary>
        public delegate void ReceiveGetSvListHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetSvListInfoHandler(SV_LIST_DATA[] SVs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetObjectListHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetObjectListInfoHandler(OBJ_DATA[] Objs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSetObjectListHandler(OBJ_DATA[] Objs, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetVdIoListHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// The VD and object I/O Info and Set delegates share this shape, a ushort SourceNode then
        /// a ROUTING_DATA_LIST_LIST array, so one method fits all four events.
        /// </summary>
        public delegate void ReceiveGetVdIoListInfoHandler(ushort SourceNode, ROUTING_DATA_LIST_LIST[] VdList, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSetVdIoListHandler(ushort SourceNode, ROUTING_DATA_LIST_LIST[] VdList, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetObjIOListHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetObjIOListInfoHandler(ushort SourceNode, ROUTING_DATA_LIST_LIST[] ObjList, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveSetObjIOListHandler(ushort SourceNode, ROUTING_DATA_LIST_LIST[] ObjList, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// Store and recall share one shape: a byte action, a ushort slot number, a workgroup path
        /// and a byte Scope.
        /// </summary>
        public delegate void ReceiveStoreVenueHandler(byte StoreAction, ushort StoreNumber, string WorkgroupPath, byte Scope, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveRecallVenueHandler(byte RecallAction, ushort RecallNumber, string WorkgroupPath, byte Scope, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveGetVenueTableHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// The bool travels with the whole mappings array, so it describes every entry rather than
        /// each one.
        /// </summary>
        public delegate void ReceiveGetVenueTableInfoHandler(VenueMapping[] Mappings, bool LocalRecallDataTypeIsString, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// The whole InterestMask fits in 32 bits, the width of the uint.
        /// </summary>
        public delegate void ReceiveUnsubscribeEventLogHandler(uint InterestMask, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveRequestEventLogHandler(IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveRequestEventLogInfoHandler(EventLogData[] Entries, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// Has no addresses or flags; payload maps string keys to object values, so each handler
        /// must cast what it reads.
        /// </summary>
        public delegate void HandleCustomMessageHandler(uint index, Dictionary<string, object> payload);
        public delegate void ReceiveStartFlashSessionHandler(ushort Sw, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveEndFlashSessionHandler(ushort Crc, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        /// <summary>
        /// Receives the whole IQNetHeader instead of split addresses and flags, plus a 16-bit
        /// Status.
        /// </summary>
        public delegate void ReceiveEndFlashSessionInfoHandler(IQNetHeader Header, UInt16 Status);
        /// <summary>
        /// Erase takes only a 32-bit address, while the write delegate below adds the bytes to
        /// place there.
        /// </summary>
        public delegate void ReceiveFlashEraseHandler(UInt32 Address, IQNetAddress Dest, IQNetAddress Src, ushort Flags);
        public delegate void ReceiveFlashWriteHandler(UInt32 Address, byte[] Data, IQNetAddress Dest, IQNetAddress Src, ushort Flags);


        #endregion // Event Handlers


        #region Event Listeners
        /// <summary>
        /// Each event is a multicast delegate: when raised, its handlers run in the order they were
        /// added.
        /// </summary>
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
        /// <summary>
        /// The only event without a Receive prefix, and its handlers learn nothing of sender or
        /// destination.
        /// </summary>
        public event HandleCustomMessageHandler HandleCustomMessage;
        public event ReceiveStartFlashSessionHandler ReceiveStartFlashSession;
        public event ReceiveEndFlashSessionHandler ReceiveEndFlashSession;
        public event ReceiveEndFlashSessionInfoHandler ReceiveEndFlashSessionInfo;
        public event ReceiveFlashEraseHandler ReceiveFlashErase;
        public event ReceiveFlashWriteHandler ReceiveFlashWrite;
        #endregion // Event Listeners

    }
}
