// Stands in for a HiQnet device on the network (hosts that can't be had here): one node on a loopback address
// (127.0.0.2, port 3804, by default) that reports the product of the device plug-in stand-in (stubs/StubDevice,
// StubAmp) and answers what the program sends it, through the library's own Router, IQMessaging and IQTCP:
// disco, hello, goodbye, get/set attributes, virtual-device list and description (its state variables), state-variable
// get and set, subscribe and unsubscribe (subscribed changes are sent back), store, recall, venue table get/set, locate,
// event log subscription. It keeps its state in memory.
//
//   mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe [--ip 127.0.0.2] [--node 2] [--peer 127.0.0.1]
//
// --peer is where its broadcasts go (the program's address). A line on standard input
// "set <vd> <obj> <sv> <value>" changes a state variable on the device, as its front panel would; "log <priority> <text>"
// (0 info, 1 warning, 2 error) is an entry in its event log, as a fault of its own would make, sent to each node subscribed
// to the log; "quit" ends it (without standard input it runs until it is stopped).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace Stub.DeviceStandIn
{
    public partial class DeviceStandIn
    {
        // The product, as the plug-in's Node subclass declares it (stubs/StubDevice/StubAmp.cs: class name and id,
        // virtual device 1 with an input and an output channel, each with gain, mute and label).
        private const string CLASS_NAME = "StubAmp";
        private const ushort CLASS_ID = 0x5301;
        private const ushort VD_CLASS_ID = 0x5302;
        private const string SOFTWARE_VERSION = "1.0.0.0";

        private static Dictionary<ushort, SV_DATA_VAL> Channel()
        {
            Dictionary<ushort, SV_DATA_VAL> svs = new Dictionary<ushort, SV_DATA_VAL>();
            svs[0] = new SV_DATA_VAL(0, eSvValueTypes.Word, (short)0);     // Gain (dB x 10)
            svs[1] = new SV_DATA_VAL(1, eSvValueTypes.UByte, (byte)0);     // Mute
            svs[2] = new SV_DATA_VAL(2, eSvValueTypes.String, "");         // Label
            return svs;
        }

        /// <summary>Device state bit a locate turns on (Node.enDeviceState.Locate).</summary>
        private const uint DEVICE_STATE_LOCATE = 1 << 3;
        /// <summary>The recall action that runs a venue recall through the venue table (eNmAction.RunVenue).</summary>
        private const byte RUN_VENUE = 5;
        /// <summary>The category and event id of the one kind of entry this device logs: a fault of its own.</summary>
        private const ushort EVENT_CATEGORY_DEVICE = 1;
        private const ushort EVENT_ID_FAULT = 1;

        /// <summary>
        /// A state variable of an object on this device that a node asked to be told about.
        /// </summary>
        private class Subscription
        {
            public IQNetAddress Subscriber;
            public ushort SubscriberID;
            public uint Object;
            public ushort SvID;
        }

        /// <summary>
        /// The library's messaging, with the one answer it has no method for: the venue table.
        /// </summary>
        private class DeviceMessaging : IQMessaging
        {
            public DeviceMessaging(Router.GUIConnection gc) : base(null, gc, null)
            {
            }

            public bool SendGetVenueTableInfo(VenueMapping[] mappings, bool asString, IQNetAddress dest)
            {
                IQFRAME frame = CreateFrame(METHODS.IQMSG_GETVENUETABLE, dest, MyAddress, FLAGS.IQMSGFLAG_INFORMATION);
                M_IQDATA_SETVENUETABLE table = new M_IQDATA_SETVENUETABLE();
                table.AsString = asString;
                table.Mappings = mappings;
                return SendFrame(frame, table);
            }

            public bool SendEventLogSubscriptionData(EventLogData[] events, IQNetAddress dest)
            {
                IQFRAME frame = CreateFrame(METHODS.IQMSG_EVENTLOGSUBSCRIPTIONDATA, dest, MyAddress, 0);
                M_IQDATA_EVENTLOGSUBSCRIPTIONDATA data = new M_IQDATA_EVENTLOGSUBSCRIPTIONDATA();
                data.Events = events;
                return SendFrame(frame, data);
            }
        }

        private ushort _node;
        private readonly byte[] _guid = Guid.NewGuid().ToByteArray();
        private readonly Random _random = new Random();
        private Router _router;
        private DeviceMessaging _messaging;

        private readonly Dictionary<ushort, ATTRIB_DATA> _attributes = new Dictionary<ushort, ATTRIB_DATA>();
        /// <summary>State variables by object address (virtual device in the top byte) and id.</summary>
        private readonly Dictionary<uint, Dictionary<ushort, SV_DATA_VAL>> _objects = new Dictionary<uint, Dictionary<ushort, SV_DATA_VAL>>();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Dictionary<ushort, Dictionary<uint, Dictionary<ushort, SV_DATA_VAL>>> _stores = new Dictionary<ushort, Dictionary<uint, Dictionary<ushort, SV_DATA_VAL>>>();
        private VenueMapping[] _venueTable = new VenueMapping[0];
        private bool _venueTableAsString;
        /// <summary>The nodes subscribed to the event log, and the sequence number of its last entry.</summary>
        private readonly List<IQNetAddress> _eventLogSubscribers = new List<IQNetAddress>();
        private uint _eventSequence;

        public static int Main(string[] args)
        {
            string ip = "127.0.0.2", peer = "127.0.0.1";
            ushort node = 2;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--ip")
                    ip = args[i + 1];
                else if (args[i] == "--node")
                    node = ushort.Parse(args[i + 1]);
                else if (args[i] == "--peer")
                    peer = args[i + 1];
                else
                {
                    Console.Error.WriteLine("usage: DeviceStandIn.exe [--ip 127.0.0.2] [--node 2] [--peer 127.0.0.1]");
                    return 2;
                }
            }
            DeviceStandIn device = new DeviceStandIn(node);
            Exception failed = device.Start(ip, peer);
            if (failed != null)
            {
                Console.Error.WriteLine(failed.Message);
                return 1;
            }
            Console.WriteLine("{0} node {1} on {2}:{3}", CLASS_NAME, node, ip, IQTCP.defaultPort);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string error = device.Command(line.Trim());
                if (error != null)
                    Console.WriteLine(error);
            }
            if (line == null)
                Thread.Sleep(Timeout.Infinite);     // no input (started in the background): answers until it is stopped
            device.Stop();
            return 0;
        }

        public DeviceStandIn(ushort node)
        {
            _node = node;
            _objects[0x01000001] = Channel();
            _objects[0x01000002] = Channel();

            // the node manager's attributes, with the types NodeManager gives them
            Attribute(eNmAttributes.ClassName, eSvValueTypes.String, CLASS_NAME);
            Attribute(eNmAttributes.Name, eSvValueTypes.String, CLASS_NAME + " " + node);
            Attribute(eNmAttributes.Flags, eSvValueTypes.UWord, (ushort)0);
            Attribute(eNmAttributes.SerialNumber, eSvValueTypes.Block, _guid);
            Attribute(eNmAttributes.SoftwareVersion, eSvValueTypes.String, SOFTWARE_VERSION);
            Attribute(eNmAttributes.DeveloperAccessRights, eSvValueTypes.UWord, (ushort)0);
            Attribute(eNmAttributes.HopCount, eSvValueTypes.UByte, (byte)0);
            Attribute(eNmAttributes.VenueTableSize, eSvValueTypes.UWord, (ushort)0);
            foreach (eNmAttributes name in new[] { eNmAttributes.UserNameA, eNmAttributes.UserNameB, eNmAttributes.UserNameC, eNmAttributes.UserNameD })
                Attribute(name, eSvValueTypes.String, "");
            foreach (eNmAttributes password in new[] { eNmAttributes.UserPasswordA, eNmAttributes.UserPasswordB, eNmAttributes.UserPasswordC, eNmAttributes.UserPasswordD, eNmAttributes.AdminPassword })
                Attribute(password, eSvValueTypes.Block, new byte[0]);
            foreach (eNmAttributes perms in new[] { eNmAttributes.DevFuncPermsA, eNmAttributes.DevFuncPermsB, eNmAttributes.DevFuncPermsC, eNmAttributes.DevFuncPermsD })
                Attribute(perms, eSvValueTypes.ULong, 0u);
            Attribute(eNmAttributes.AddressMode, eSvValueTypes.UByte, (byte)0);
            Attribute(eNmAttributes.ConfigState, eSvValueTypes.Block, new byte[1]);
            Attribute(eNmAttributes.DeviceState, eSvValueTypes.ULong, 0u);
            // venue data: none yet (an empty VenueData), container 0 at 0,0, no container type or GUID
            Attribute(eNmAttributes.VenueData, eSvValueTypes.Block, new byte[0]);
            Attribute(eNmAttributes.ContainerId, eSvValueTypes.UWord, (ushort)0);
            Attribute(eNmAttributes.ContainerPosition, eSvValueTypes.UWord, (ushort)0);
            Attribute(eNmAttributes.ContainerType, eSvValueTypes.UWord, (ushort)0);
            Attribute(eNmAttributes.ContainerGUID, eSvValueTypes.Block, new byte[16]);
        }

        private void Attribute(eNmAttributes id, eSvValueTypes type, object value)
        {
            _attributes[(ushort)id] = new ATTRIB_DATA(id, type, value);
        }

        /// <summary>
        /// One node on `ip` whose broadcasts go to `peer`, as two nodes on loopback are set up (001 §8c).
        /// </summary>
        public Exception Start(string ip, string peer)
        {
            NetworkPreferences prefs = new NetworkPreferences();
            prefs.BroadcastAddress = peer;
            prefs.LoopbackAddress = ip;
            prefs.LoopbackOnly = true;
            Router.NetworkPrefs = prefs;
            _router = new Router(null);
            _messaging = new DeviceMessaging(_router.OpenGUIConnection(_node, _guid));
            _messaging.ReceiveDisco += (node, cost, guid, max, netId, dest, src, flags, netInfo) => _messaging.SendDiscoInfo(new IQNetAddress(node), 10000);
            _messaging.ReceiveHelloQuery += ReceiveHelloQuery;
            _messaging.ReceiveGoodbye += ReceiveGoodbye;
            _messaging.ReceiveGetAttributes += ReceiveGetAttributes;
            _messaging.ReceiveSetAttributes += ReceiveSetAttributes;
            _messaging.ReceiveGetVdList += (path, dest, src, flags) => _messaging.SendGetVDListInfo(path, new[] { new VD_DATA(0, CLASS_ID), new VD_DATA(1, VD_CLASS_ID) }, src);
            _messaging.ReceiveDescribeVD += ReceiveDescribeVD;
            _messaging.ReceiveMultiSvSet += ReceiveMultiSvSet;
            _messaging.ReceiveMultiSvGet += ReceiveMultiSvGet;
            _messaging.ReceiveMultiSvSubscribe += ReceiveMultiSvSubscribe;
            _messaging.ReceiveMultiSvUnsubscribe += ReceiveMultiSvUnsubscribe;
            _messaging.ReceiveSvSubscribeAll += ReceiveSvSubscribeAll;
            _messaging.ReceiveSvUnsubscribeAll += ReceiveSvUnsubscribeAll;
            _messaging.ReceiveStoreVenue += ReceiveStore;
            _messaging.ReceiveRecallVenue += ReceiveRecall;
            _messaging.ReceiveGetVenueTable += ReceiveGetVenueTable;
            _messaging.HandleCustomMessage += HandleCustomMessage;
            _messaging.ReceiveLocate += ReceiveLocate;
            _messaging.ReceiveSubscribeEventLog += ReceiveSubscribeEventLog;
            StartFlash();
            StartAddress();
            _messaging.Start(50);
            return _router.OpenTCPConnection(ip, IQTCP.defaultPort, _node, false, 5000, _guid);
        }

        /// <summary>
        /// The flash messages of a firmware update (DeviceStandIn.Flash.cs).
        /// </summary>
        partial void StartFlash();

        /// <summary>
        /// Readdressing: the node address set by the program (DeviceStandIn.Address.cs).
        /// </summary>
        partial void StartAddress();

        public void Stop()
        {
            _messaging.Stop();
            _router.CloseAllConnections();
        }

        private IQNetAddress ObjectAddress(uint obj)
        {
            return new IQNetAddress(_node, obj);
        }

        private static uint Key(IQNetAddress address)
        {
            return ((uint)address.vd << 24) | address.obj;
        }

        private static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + string.Format(CultureInfo.InvariantCulture, format, args));
        }

        #region Session

        private void ReceiveHelloQuery(IQNetAddress dest, IQNetAddress src, ushort flags, ushort sessionNo, ushort flagMask)
        {
            SessionList sessions = _router.Sessions;
            ushort local = sessions.GetLocalSessionNo(src.node, true);
            if (local == 0)
            {
                local = (ushort)_random.Next(1, 0xFFFF);
                sessions.SetLocalSessionNo(src.node, local);
            }
            sessions.SetRemoteSessionNo(src.node, sessionNo);
            sessions.SetRemoteFlagMask(src.node, flagMask);
            _messaging.SendHelloInfo(src, local, sessionNo);
            Log("hello from {0}: session {1}, ours {2}", src, sessionNo, local);
        }

        private void ReceiveGoodbye(IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
            {
                _subscriptions.RemoveAll(s => s.Subscriber.node == src.node);
                _eventLogSubscribers.RemoveAll(s => s.node == src.node);
            }
            _router.Sessions.RemoveSession(src.node);
            Log("goodbye from {0}", src);
        }

        #endregion

        #region Attributes

        private void ReceiveGetAttributes(ushort[] ids, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            List<ATTRIB_DATA> answer = new List<ATTRIB_DATA>();
            lock (this)
            {
                foreach (ushort id in ids)
                    if (_attributes.ContainsKey(id))
                        answer.Add(_attributes[id]);
            }
            _messaging.SendGetAttributesInfo(answer.ToArray(), src, dest, FLAGS.IQMSGFLAG_GUARANTEED);
            Log("get attributes {0} from {1}", string.Join(",", ids), src);
        }

        /// <summary>
        /// The attributes kept are the node manager's (virtual device 0, object 0): those set on another object are not kept.
        /// </summary>
        private void ReceiveSetAttributes(ATTRIB_DATA[] attributes, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            bool nodeManager = dest.vd == 0 && dest.obj == 0;
            if (nodeManager)
            {
                lock (this)
                {
                    foreach (ATTRIB_DATA a in attributes)
                        _attributes[a.ID] = a;
                }
            }
            Log("set attributes {0} of {1} from {2}{3}", string.Join(",", Array.ConvertAll(attributes, a => a.ID + "=" + a.Val)), dest, src,
                nodeManager ? "" : " (not kept)");
        }

        private void ReceiveLocate(ushort time, GUID_BLOCK_TYPE guid, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            ATTRIB_DATA state;
            lock (this)
            {
                uint value = (uint)_attributes[(ushort)eNmAttributes.DeviceState].Val;
                value = (time != 0) ? (value | DEVICE_STATE_LOCATE) : (value & ~DEVICE_STATE_LOCATE);
                Attribute(eNmAttributes.DeviceState, eSvValueTypes.ULong, value);
                state = _attributes[(ushort)eNmAttributes.DeviceState];
            }
            _messaging.SendGetAttributesInfo(new[] { state }, src, ObjectAddress(0), FLAGS.IQMSGFLAG_GUARANTEED);
            Log("locate {0} from {1}", time != 0 ? "on" : "off", src);
        }

        #endregion

        #region State variables

        /// <summary>
        /// A virtual device described to the node that asks: the state variables of each of its objects (the
        /// messaging has acknowledged the request already).
        /// </summary>
        private void ReceiveDescribeVD(IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            Dictionary<uint, SV_DATA_VAL[]> objects = new Dictionary<uint, SV_DATA_VAL[]>();
            lock (this)
            {
                foreach (KeyValuePair<uint, Dictionary<ushort, SV_DATA_VAL>> o in _objects)
                    if (o.Key >> 24 == dest.vd)
                        objects[o.Key] = new List<SV_DATA_VAL>(o.Value.Values).ToArray();
            }
            foreach (KeyValuePair<uint, SV_DATA_VAL[]> o in objects)
                _messaging.SendMultiSvSet(o.Value, src, ObjectAddress(o.Key));
            Log("describe {0} to {1}", dest, src);
        }

        private void ReceiveMultiSvSet(SV_DATA_VAL[] svs, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            Set(Key(dest), svs, src.node);
            Log("set {0} {1} from {2}", dest, Text(svs), src);
        }

        /// <summary>
        /// Sets the object's state variables it has and tells their subscribers, but the node that set them.
        /// </summary>
        private void Set(uint obj, SV_DATA_VAL[] svs, ushort from)
        {
            List<SV_DATA_VAL> changed = new List<SV_DATA_VAL>();
            lock (this)
            {
                Dictionary<ushort, SV_DATA_VAL> values;
                if (!_objects.TryGetValue(obj, out values))
                    return;
                foreach (SV_DATA_VAL sv in svs)
                {
                    if (values.ContainsKey(sv.ID))
                    {
                        values[sv.ID] = sv;
                        changed.Add(sv);
                    }
                }
            }
            Notify(obj, changed, from);
        }

        private void Notify(uint obj, List<SV_DATA_VAL> changed, ushort except)
        {
            Dictionary<IQNetAddress, List<SV_DATA_VAL>> bySubscriber = new Dictionary<IQNetAddress, List<SV_DATA_VAL>>();
            lock (this)
            {
                foreach (Subscription s in _subscriptions)
                {
                    if (s.Object != obj || s.Subscriber.node == except)
                        continue;
                    foreach (SV_DATA_VAL sv in changed)
                    {
                        if (sv.ID != s.SvID)
                            continue;
                        if (!bySubscriber.ContainsKey(s.Subscriber))
                            bySubscriber[s.Subscriber] = new List<SV_DATA_VAL>();
                        bySubscriber[s.Subscriber].Add(new SV_DATA_VAL(s.SubscriberID, sv.Type, sv.Val));
                    }
                }
            }
            foreach (KeyValuePair<IQNetAddress, List<SV_DATA_VAL>> to in bySubscriber)
                _messaging.SendMultiSvSet(to.Value.ToArray(), to.Key, ObjectAddress(obj));
        }

        private void ReceiveMultiSvGet(ushort[] ids, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            List<SV_DATA_VAL> answer = new List<SV_DATA_VAL>();
            lock (this)
            {
                Dictionary<ushort, SV_DATA_VAL> values;
                if (!_objects.TryGetValue(Key(dest), out values))
                    return;
                foreach (ushort id in ids)
                    if (values.ContainsKey(id))
                        answer.Add(values[id]);
            }
            _messaging.SendMultiSvGetInfo(answer.ToArray(), src, ObjectAddress(Key(dest)));
            Log("get {0} {1} from {2}", dest, string.Join(",", ids), src);
        }

        private void ReceiveMultiSvSubscribe(SUBSCRIBE_DATA[] list, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
            {
                foreach (SUBSCRIBE_DATA d in list)
                    Subscribe(d.SubscriberAddr, d.SubscriberID, Key(dest), d.SubscribeeID);
            }
            Log("subscribe {0} {1} from {2}", dest, string.Join(",", Array.ConvertAll(list, d => d.SubscribeeID)), src);
        }

        private void Subscribe(IQNetAddress subscriber, ushort subscriberID, uint obj, ushort svID)
        {
            if (!_objects.ContainsKey(obj) || !_objects[obj].ContainsKey(svID))
                return;
            _subscriptions.RemoveAll(s => s.Subscriber.Equals(subscriber) && s.SubscriberID == subscriberID && s.Object == obj);
            _subscriptions.Add(new Subscription { Subscriber = new IQNetAddress(subscriber), SubscriberID = subscriberID, Object = obj, SvID = svID });
        }

        private void ReceiveMultiSvUnsubscribe(IQNetAddress addr, ushort[] ids, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
                _subscriptions.RemoveAll(s => s.Subscriber.node == src.node && s.Object == Key(dest) && Array.IndexOf(ids, s.SubscriberID) >= 0);
            Log("unsubscribe {0} {1} from {2}", dest, string.Join(",", ids), src);
        }

        private void ReceiveSvSubscribeAll(IQNetAddress addr, byte type, ushort rate, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
            {
                foreach (KeyValuePair<uint, Dictionary<ushort, SV_DATA_VAL>> o in _objects)
                    foreach (ushort id in o.Value.Keys)
                        Subscribe(new IQNetAddress(src.node), id, o.Key, id);
            }
            Log("subscribe all from {0}", src);
        }

        private void ReceiveSvUnsubscribeAll(IQNetAddress addr, byte type, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
                _subscriptions.RemoveAll(s => s.Subscriber.node == src.node);
            Log("unsubscribe all from {0}", src);
        }

        #endregion

        #region Store, recall, venue table

        private void ReceiveStore(byte action, ushort number, string workgroupPath, byte scope, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
            {
                Dictionary<uint, Dictionary<ushort, SV_DATA_VAL>> store = new Dictionary<uint, Dictionary<ushort, SV_DATA_VAL>>();
                foreach (KeyValuePair<uint, Dictionary<ushort, SV_DATA_VAL>> o in _objects)
                    store[o.Key] = new Dictionary<ushort, SV_DATA_VAL>(o.Value);
                _stores[number] = store;
            }
            Log("store {0} from {1}", number, src);
        }

        private void ReceiveRecall(byte action, ushort number, string workgroupPath, byte scope, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            Log("recall {0} {1} from {2}", action, number, src);
            if (action != RUN_VENUE)
            {
                Recall(number);
                return;
            }
            VenueMapping mapping = Array.Find(_venueTable, m => m._venueRecall == number);
            if (mapping != null && mapping._actions != null)
                foreach (VenueAction a in mapping._actions)
                    if (!a._lrIsString)
                        Recall(a._localRecallUWord);
        }

        /// <summary>
        /// Puts back the state variables a store kept; every subscriber hears of those that change.
        /// </summary>
        private void Recall(ushort number)
        {
            Dictionary<uint, List<SV_DATA_VAL>> changes = new Dictionary<uint, List<SV_DATA_VAL>>();
            lock (this)
            {
                Dictionary<uint, Dictionary<ushort, SV_DATA_VAL>> store;
                if (!_stores.TryGetValue(number, out store))
                    return;
                foreach (KeyValuePair<uint, Dictionary<ushort, SV_DATA_VAL>> o in store)
                {
                    changes[o.Key] = new List<SV_DATA_VAL>();
                    foreach (SV_DATA_VAL sv in o.Value.Values)
                    {
                        if (!Equals(_objects[o.Key][sv.ID].Val, sv.Val))
                            changes[o.Key].Add(sv);
                        _objects[o.Key][sv.ID] = sv;
                    }
                }
            }
            foreach (KeyValuePair<uint, List<SV_DATA_VAL>> o in changes)
                Notify(o.Key, o.Value, 0xFFFF);
        }

        private void ReceiveGetVenueTable(IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
                _messaging.SendGetVenueTableInfo(_venueTable, _venueTableAsString, src);
            Log("get venue table from {0}", src);
        }

        /// <summary>
        /// A message the messaging has no event of its own for: here the venue table set.
        /// </summary>
        private void HandleCustomMessage(uint method, Dictionary<string, object> payload)
        {
            if (method != (uint)METHODS.IQMSG_SETVENUETABLE)
                return;
            M_IQDATA_SETVENUETABLE table = new M_IQDATA_SETVENUETABLE();
            table.FromByteArray((byte[])payload["Payload"]);
            table.Twiddle();
            lock (this)
            {
                _venueTable = table.Mappings;
                _venueTableAsString = table.AsString;
                Attribute(eNmAttributes.VenueTableSize, eSvValueTypes.UWord, (ushort)table.Mappings.Length);
            }
            Log("set venue table ({0} recalls) from {1}", table.Mappings.Length, payload["Src"]);
        }

        #endregion

        #region Event log

        /// <summary>
        /// A node subscribes to the event log: it is kept once, however often it subscribes.
        /// </summary>
        private void ReceiveSubscribeEventLog(ushort maxMessageSize, uint interestMask, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (this)
            {
                if (!_eventLogSubscribers.Exists(s => s.node == src.node))
                    _eventLogSubscribers.Add(new IQNetAddress(src));
            }
            Log("subscribe event log from {0}", src);
        }

        /// <summary>
        /// An entry in the event log, dated now, sent to each subscriber.
        /// </summary>
        private string LogEvent(string priority, string text)
        {
            EventLogData entry = new EventLogData();
            if (!byte.TryParse(priority, out entry.Priority))
                return "the priority is a number: 0 info, 1 warning, 2 error";
            entry.Category = EVENT_CATEGORY_DEVICE;
            entry.EventID = EVENT_ID_FAULT;
            DateTime now = DateTime.Now;
            entry.Date = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            entry.Time = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            entry.Info = text;
            List<IQNetAddress> subscribers;
            lock (this)
            {
                entry.SequenceNum = ++_eventSequence;
                subscribers = new List<IQNetAddress>(_eventLogSubscribers);
            }
            foreach (IQNetAddress to in subscribers)
                _messaging.SendEventLogSubscriptionData(new[] { entry }, to);
            Log("event log {0}, priority {1}: {2} (to {3} subscribers)", entry.SequenceNum, entry.Priority, text, subscribers.Count);
            return null;
        }

        #endregion

        #region Standard input

        /// <summary>
        /// "set &lt;vd&gt; &lt;obj&gt; &lt;sv&gt; &lt;value&gt;": a state variable changed on the device; its subscribers
        /// hear of it. "log &lt;priority&gt; &lt;text&gt;": an entry in its event log. Returns what is wrong with the line, or null.
        /// </summary>
        public string Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;
            if (words[0] == "log" && words.Length >= 3)
            {
                string[] entry = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                return LogEvent(entry[1], entry[2]);
            }
            if (words[0] != "set" || words.Length < 4)
                return "usage: set <vd> <obj> <sv> <value> | log <priority> <text> | quit";
            uint obj = (uint.Parse(words[1]) << 24) | uint.Parse(words[2]);
            ushort id = ushort.Parse(words[3]);
            SV_DATA_VAL sv;
            lock (this)
            {
                if (!_objects.ContainsKey(obj) || !_objects[obj].ContainsKey(id))
                    return "no such state variable";
                sv = _objects[obj][id];
            }
            try
            {
                sv.Val = Parse(sv.Type, words.Length > 4 ? words[4] : "");
            }
            catch (Exception e)
            {
                return e.Message;
            }
            Set(obj, new[] { sv }, 0xFFFF);
            Log("set {0} {1} on the device", ObjectAddress(obj), Text(new[] { sv }));
            return null;
        }

        private static object Parse(eSvValueTypes type, string text)
        {
            IFormatProvider c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case eSvValueTypes.Byte: return sbyte.Parse(text, c);
                case eSvValueTypes.UByte: return byte.Parse(text, c);
                case eSvValueTypes.Word: return short.Parse(text, c);
                case eSvValueTypes.UWord: return ushort.Parse(text, c);
                case eSvValueTypes.Long: return int.Parse(text, c);
                case eSvValueTypes.ULong: return uint.Parse(text, c);
                case eSvValueTypes.Float: return float.Parse(text, c);
                case eSvValueTypes.Dfloat: return double.Parse(text, c);
                case eSvValueTypes.Long64: return long.Parse(text, c);
                case eSvValueTypes.ULong64: return ulong.Parse(text, c);
                case eSvValueTypes.String: return text;
            }
            throw new FormatException("a " + type + " can't be typed in");
        }

        private static string Text(SV_DATA_VAL[] svs)
        {
            return string.Join(",", Array.ConvertAll(svs, sv => sv.ID + "=" + Convert.ToString(sv.Val, CultureInfo.InvariantCulture)));
        }

        #endregion
    }
}
