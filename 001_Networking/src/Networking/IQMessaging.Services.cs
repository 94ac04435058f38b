using System;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The services of IQMessaging that the device tree (005_Storage) calls and its other files don't hold:
    /// attributes, store and recall, venue tables, virtual devices, lists, subscriptions, the event log,
    /// locate and the flash session.
    /// </summary>
    public partial class IQMessaging
    {
        public bool SendSetAttributes(ATTRIB_DATA[] Attributes, IQNetAddress Dest)
        {
            return SendSetAttributes(Attributes, Dest, MyAddress, 0);
        }

        public bool SendSetAttributes(ATTRIB_DATA[] Attributes, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_SETATTRIBUTES, Dest, Src, Flags);
            M_IQINFO_GETATTRIBUTES data = new M_IQINFO_GETATTRIBUTES();
            data.Attributes = (ATTRIB_DATA[])Attributes.Clone();
            return SendFrame(frame, data);
        }

        public bool SendStore(byte Action, ushort StoreNum, IQNetAddress Dest)
        {
            return SendStoreOrRecall(METHODS.IQMSG_STORE, Action, StoreNum, Dest);
        }

        public bool SendRecall(byte Action, ushort RecallNum, IQNetAddress Dest)
        {
            return SendStoreOrRecall(METHODS.IQMSG_RECALL, Action, RecallNum, Dest);
        }

        private bool SendStoreOrRecall(METHODS Method, byte Action, ushort Number, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(Method, Dest, MyAddress, 0);
            M_IQDATA_STORE data = new M_IQDATA_STORE();
            data.Action = Action;
            data.Number = Number;
            return SendFrame(frame, data);
        }

        public bool SendSetVenueTable(VenueMapping[] Mappings, bool AsString, IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_SETVENUETABLE, Dest, Src, Flags);
            M_IQDATA_SETVENUETABLE data = new M_IQDATA_SETVENUETABLE();
            data.AsString = AsString;
            data.Mappings = (VenueMapping[])Mappings.Clone();
            return SendFrame(frame, data);
        }

        public bool SendGetVenueTable(IQNetAddress Dest)
        {
            return SendFrame(this.CreateFrame(METHODS.IQMSG_GETVENUETABLE, Dest, MyAddress, 0), null);
        }

        public bool SendCreateVD(IQNetAddress Dest, byte VdAddr, ushort VdClassId, byte StoreAction, byte DataType, ushort StoreId)
        {
            return SendCreateVD(Dest, MyAddress, VdAddr, VdClassId, StoreAction, DataType, StoreId);
        }

        public bool SendCreateVD(IQNetAddress Dest, IQNetAddress Src, byte VdAddr, ushort VdClassId, byte StoreAction, byte DataType, ushort StoreId)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_CREATEVD, Dest, Src, 0);
            M_IQDATA_CREATEVD data = new M_IQDATA_CREATEVD();
            data.VdAddr = VdAddr;
            data.VdClassId = VdClassId;
            data.StoreAction = StoreAction;
            data.DataType = DataType;
            data.StoreId = StoreId;
            return SendFrame(frame, data);
        }

        public bool SendEndCreateVD(IQNetAddress Dest, byte VdAddr)
        {
            return SendEndCreateVD(Dest, MyAddress, 0, VdAddr);
        }

        public bool SendEndCreateVD(IQNetAddress Dest, IQNetAddress Src, ushort Flags, byte VdAddr)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_ENDCREATEVD, Dest, Src, Flags);
            M_IQDATA_ENDCREATEVD data = new M_IQDATA_ENDCREATEVD();
            data.VdAddr = VdAddr;
            return SendFrame(frame, data);
        }

        public bool SendDescribeVD(IQNetAddress Dest, IQNetAddress Src, ushort Flags)
        {
            return SendFrame(this.CreateFrame(METHODS.IQMSG_DESCRIBEVD, Dest, Src, Flags), null);
        }

        public bool SendGetVDList(string WorkgroupPath, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_GETVDLIST, Dest, MyAddress, 0);
            M_IQDATA_GETVDLIST data = new M_IQDATA_GETVDLIST();
            data.WorkgroupPath = WorkgroupPath;
            return SendFrame(frame, data);
        }

        public bool SendGetVDListInfo(string WorkgroupPath, VD_DATA[] Vds, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_GETVDLIST, Dest, MyAddress, FLAGS.IQMSGFLAG_INFORMATION);
            M_IQINFO_GETVDLIST info = new M_IQINFO_GETVDLIST();
            info.WorkgroupPath = WorkgroupPath;
            info.Vds = (VD_DATA[])Vds.Clone();
            return SendFrame(frame, info);
        }

        public bool SendSetSvList(SV_LIST_DATA[] SvList, IQNetAddress Dest)
        {
            return SendSvList(SvList, Dest, METHODS.IQMSG_SETSVLIST, 0);
        }

        public bool SendGetSvList(IQNetAddress Dest)
        {
            return SendFrame(this.CreateFrame(METHODS.IQMSG_GETSVLIST, Dest, MyAddress, 0), null);
        }

        public bool SendGetSvListInfo(SV_LIST_DATA[] SvList, IQNetAddress Dest)
        {
            return SendSvList(SvList, Dest, METHODS.IQMSG_GETSVLIST, FLAGS.IQMSGFLAG_INFORMATION);
        }

        private bool SendSvList(SV_LIST_DATA[] SvList, IQNetAddress Dest, METHODS Method, ushort Flags)
        {
            IQFRAME frame = this.CreateFrame(Method, Dest, MyAddress, Flags);
            M_IQDATA_SETSVLIST data = new M_IQDATA_SETSVLIST();
            data.SvList = (SV_LIST_DATA[])SvList.Clone();
            return SendFrame(frame, data);
        }

        public bool SendSetObjectList(OBJ_DATA[] ObjList, IQNetAddress Dest)
        {
            return SendObjectList(ObjList, Dest, METHODS.IQMSG_SETOBJECTLIST, 0);
        }

        public bool SendGetObjectList(IQNetAddress Dest)
        {
            return SendFrame(this.CreateFrame(METHODS.IQMSG_GETOBJECTLIST, Dest, MyAddress, 0), null);
        }

        public bool SendGetObjectListInfo(OBJ_DATA[] ObjList, IQNetAddress Dest)
        {
            return SendObjectList(ObjList, Dest, METHODS.IQMSG_GETOBJECTLIST, FLAGS.IQMSGFLAG_INFORMATION);
        }

        private bool SendObjectList(OBJ_DATA[] ObjList, IQNetAddress Dest, METHODS Method, ushort Flags)
        {
            IQFRAME frame = this.CreateFrame(Method, Dest, MyAddress, Flags);
            M_IQDATA_SETOBJECTLIST data = new M_IQDATA_SETOBJECTLIST();
            data.ObjList = (OBJ_DATA[])ObjList.Clone();
            return SendFrame(frame, data);
        }

        public bool SendMultiSvSubscribe(SUBSCRIBE_DATA[] List, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_MULTISVSUBSCRIBE, Dest, MyAddress, 0);
            M_IQDATA_MULTISVSUBSCRIBE data = new M_IQDATA_MULTISVSUBSCRIBE();
            data.List = (SUBSCRIBE_DATA[])List.Clone();
            return SendFrame(frame, data);
        }

        public bool SendMultiSvSubscribeString(IQNetAddress Addr, ushort[] SubscriptionList, IQNetAddress Dest)
        {
            return SendSubscriptionList(METHODS.IQMSG_MULTISVSUBSCRIBESTRING, Addr, SubscriptionList, Dest);
        }

        public bool SendMultiSvUnSubscribe(IQNetAddress Addr, ushort[] SubscriptionList, IQNetAddress Dest)
        {
            return SendSubscriptionList(METHODS.IQMSG_MULTISVUNSUBSCRIBE, Addr, SubscriptionList, Dest);
        }

        private bool SendSubscriptionList(METHODS Method, IQNetAddress Addr, ushort[] SubscriptionList, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(Method, Dest, MyAddress, 0);
            M_IQDATA_MULTISVSUBSCRIBESTRING data = new M_IQDATA_MULTISVSUBSCRIBESTRING();
            data.Addr = new IQNetAddress(Addr);
            data.SvList = (ushort[])SubscriptionList.Clone();
            return SendFrame(frame, data);
        }

        /// <summary>
        /// Subscribes the address to every state variable of the type; receiveAll goes in the subscription flags.
        /// </summary>
        public bool SendSvSubscribeAll(IQNetAddress Addr, byte Type, ushort Rate, bool ReceiveAll, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_SVSUBSCRIBEALL, Dest, MyAddress, 0);
            M_IQDATA_SVSUBSCRIBEALL data = new M_IQDATA_SVSUBSCRIBEALL();
            data.Addr = new IQNetAddress(Addr);
            data.Type = Type;
            data.Rate = Rate;
            data.SubscriptionFlags = (ushort)(ReceiveAll ? 1 : 0);
            return SendFrame(frame, data);
        }

        public bool SendSvUnSubscribeAll(IQNetAddress Addr, byte Type, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_SVUNSUBSCRIBEALL, Dest, MyAddress, 0);
            M_IQDATA_SVUNSUBSCRIBEALL data = new M_IQDATA_SVUNSUBSCRIBEALL();
            data.Addr = new IQNetAddress(Addr);
            data.Type = Type;
            return SendFrame(frame, data);
        }

        public bool SendSubscribeEventLog(ushort MaxMessageSize, uint InterestMask, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_SUBSCRIBEEVENTLOG, Dest, MyAddress, 0);
            M_IQDATA_SUBSCRIBEEVENTLOG data = new M_IQDATA_SUBSCRIBEEVENTLOG();
            data.MaxMessageSize = MaxMessageSize;
            data.InterestMask = InterestMask;
            return SendFrame(frame, data);
        }

        public bool UnsubscribeEventLog(uint InterestMask, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_UNSUBSCRIBEEVENTLOG, Dest, MyAddress, 0);
            M_IQDATA_UNSUBSCRIBEEVENTLOG data = new M_IQDATA_UNSUBSCRIBEEVENTLOG();
            data.InterestMask = InterestMask;
            return SendFrame(frame, data);
        }

        public bool SendLocate(ushort Time, GUID_BLOCK_TYPE Guid, IQNetAddress Dest)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_LOCATE, Dest, MyAddress, 0);
            M_IQDATA_LOCATE data = new M_IQDATA_LOCATE();
            data.time = Time;
            if (Guid != null)
                data.Guid = Guid;
            return SendFrame(frame, data);
        }

        /// <summary>
        /// The serial number of a node, as the connection that reaches it reports it.
        /// </summary>
        public GUID_BLOCK_TYPE FindGuidForNode(ushort Node)
        {
            Router router = Router.GlobalNetwork;
            return (router == null) ? null : router.GetGuidForNode(Node);
        }

        public bool SendStartFlashSession(IQNetAddress Dest, IQNetAddress Src, ushort Sw, ushort Flags)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_STARTFLASHSESSION, Dest, Src, Flags);
            M_IQDATA_STARTFLASHSESSION data = new M_IQDATA_STARTFLASHSESSION();
            data.sw = Sw;
            return SendFrame(frame, data);
        }

        public bool SendEndFlashSession(IQNetAddress Dest, IQNetAddress Src, ushort Crc, ushort Flags)
        {
            IQFRAME frame = this.CreateFrame(METHODS.IQMSG_ENDFLASHSESSION, Dest, Src, Flags);
            M_IQDATA_ENDFLASHSESSION data = new M_IQDATA_ENDFLASHSESSION();
            data.crc = Crc;
            return SendFrame(frame, data);
        }
    }
}
