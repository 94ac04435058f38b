using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture]
    public class NetworkingTests
    {
        [Test]
        public void HeaderIsWrittenBigEndianWithTheOptionalPartsItsFlagsName()
        {
            IQFRAME frame = new IQFRAME();
            IQNetHeader h = frame.Header;
            h.Src = new IQNetAddress(0x1234, 0x01000056);
            h.Dest = new IQNetAddress(0xFFFF);
            h.Method = (ushort)METHODS.IQMSG_MULTISVSET;
            h.Flags = (ushort)(FLAGS.IQMSGFLAG_ERROR | FLAGS.IQMSGFLAG_MULTIPART | FLAGS.IQMSGFLAG_SESSION_NO);
            h.HopCount = 5;
            h.SequenceNum = 0x0A0B;
            h.ErrorCode = 9;
            h.ErrorString = "no";
            h.MultiStartSeq = 0x0A0B;
            h.MultiBytesRemaining = 0x010203;
            h.SessionNo = 0x7788;
            frame.Payload = new byte[10];

            // Only the header is written; the payload's length goes into the message length field.
            byte[] b = h.ToByteArray();
            // 25 + error (2 + 2 + 2 chars + null) + multi-part 6 + session 2
            Assert.AreEqual(25 + 10 + 6 + 2, b.Length);
            // Version 2, the header length, then the four-byte message length: 43 header bytes
            // plus the 10 payload bytes make 53.
            Assert.AreEqual(new byte[] { 2, (byte)b.Length, 0, 0, 0, (byte)(b.Length + 10) }, Slice(b, 0, 6));
            // Big-endian from byte 6: source node and object, destination node and object, then
            // the method.
            Assert.AreEqual(new byte[] { 0x12, 0x34, 0x01, 0x00, 0x00, 0x56, 0xFF, 0xFF, 0, 0, 0, 0, 0x01, 0x00 }, Slice(b, 6, 14));
            Assert.AreEqual(b[IQNetHeader.Flags_f + 1], 0x48);
            // Error code 9, then the string's byte length 6: two 16-bit characters and a 16-bit
            // null, each written high byte first.
            Assert.AreEqual(new byte[] { 0, 9, 0, 6, 0, (byte)'n', 0, (byte)'o', 0, 0 }, Slice(b, 25, 10));
            // The optional parts come in this order: multi-part start sequence, the 4-byte bytes
            // remaining, then the session number.
            Assert.AreEqual(new byte[] { 0x0A, 0x0B, 0, 1, 2, 3, 0x77, 0x88 }, Slice(b, 35, 8));

            Assert.IsTrue(IQNetHeader.IsHeaderParseable(b));
            // The reading constructor takes the version byte, the header length byte and the rest
            // of the bytes apart.
            IQNetHeader read = new IQNetHeader(b[0], b[1], Slice(b, 2, b.Length - 2));
            Assert.AreEqual(h.ToString(), read.ToString());
            Assert.AreEqual(10, read.PayloadLen);

            // A header length one short of the bytes written, or fewer than 25 bytes, is not
            // parseable.
            b[1]--;
            Assert.IsFalse(IQNetHeader.IsHeaderParseable(b));
            Assert.IsFalse(IQNetHeader.IsHeaderParseable(Slice(b, 0, 24)));
        }

        [Test]
        public void AddressesSplitTheVirtualDeviceFromTheObjectAndReadTheirText()
        {
            IQNetAddress a = new IQNetAddress(7, 0x03000010);
            // The object's top byte is the virtual device: 0x03000010 gives vd 3 and object 0x10.
            Assert.AreEqual(3, a.vd);
            Assert.AreEqual(0x10u, a.Obj);
            Assert.AreEqual(a, new IQNetAddress(a.ToString()));
            // The same object without its virtual device is a different address.
            Assert.AreNotEqual(a, new IQNetAddress(7, 0x10));
        }

        [Test]
        public void StateVariablesTravelWithTheirTypesInNetworkOrder()
        {
            M_IQDATA_MULTISVSET set = new M_IQDATA_MULTISVSET();
            set.SvList = new SV_DATA_VAL[] {
                new SV_DATA_VAL(0x0102, eSvValueTypes.UWord, (ushort)0x0304),
                new SV_DATA_VAL(2, eSvValueTypes.Float, -1.5f),
                new SV_DATA_VAL(3, eSvValueTypes.String, "Amp"),
                new SV_DATA_VAL(4, eSvValueTypes.Block, new byte[] { 9, 8 }) };
            // Twiddle turns the values into network order before ToByteArray, and back again after
            // FromByteArray.
            set.Twiddle();
            byte[] bytes = set.ToByteArray();
            // The count 4 in two bytes, then id 0x0102, the type and the value 0x0304, all high
            // byte first.
            Assert.AreEqual(new byte[] { 0, 4, 0x01, 0x02, (byte)eSvValueTypes.UWord, 0x03, 0x04 }, Slice(bytes, 0, 7));

            M_IQDATA_MULTISVSET read = new M_IQDATA_MULTISVSET();
            read.FromByteArray(bytes);
            read.Twiddle();
            for (int i = 0; i < set.SvList.Length; i++)
            {
                Assert.AreEqual(set.SvList[i].ID, read.SvList[i].ID);
                Assert.AreEqual(set.SvList[i].Type, read.SvList[i].Type);
                Assert.AreEqual(set.SvList[i].Val, read.SvList[i].Val);
            }

            // the disco's fixed part ends where the network info begins; its network id is the last byte
            M_IQINFO_DISCO disco = new M_IQINFO_DISCO();
            disco.NetworkID = 1;
            disco.Twiddle();
            // The fixed part is 28 bytes, so the network id is byte 27.
            Assert.AreEqual(28, disco.SizeOf());
            Assert.AreEqual(1, disco.ToByteArray()[27]);
        }

        /// <summary>
        /// payload is twiddled in place and stays in network order afterwards, so it must not be
        /// used again as it was.
        /// </summary>
        private static T RoundTrip<T>(T payload) where T : M_IQMESSAGE, new()
        {
            payload.Twiddle();
            T read = new T();
            read.FromByteArray(payload.ToByteArray());
            read.Twiddle();
            return read;
        }

        [Test]
        public void NetworkInfoAndVenueTablesAreReadAsTheirKindSays()
        {
            M_IQDATA_SETADDRESS set = new M_IQDATA_SETADDRESS();
            set.NetworkID = (byte)NETWORK_ID.ETHERNET_AVB;
            set.NetInfo = new AVBNetworkInfo(new byte[] { 1, 2, 3, 4, 5, 6 }, true, IPAddress.Parse("127.0.0.2"),
                IPAddress.Parse("255.0.0.0"), IPAddress.Loopback, 0);
            // NetworkID picks the class read back. An AVBNetworkInfo is also a TCPIPNetworkInfo,
            // as the casts below show.
            INetInfo info = RoundTrip(set).NetInfo;
            Assert.IsInstanceOf<AVBNetworkInfo>(info);
            Assert.AreEqual("127.0.0.2", ((TCPIPNetworkInfo)info).IPAddr.ToString());
            Assert.IsTrue(((TCPIPNetworkInfo)info).UseDHCP);

            M_IQINFO_GETNETWORKINFO ni = new M_IQINFO_GETNETWORKINFO();
            ni.networkInfoInterfaces.Add(new NetworkInfoInterfaceData((uint)NetType.Tcpip, (byte)NETWORK_ID.TCPIP, new TCPIPNetworkInfo()));
            // An RS232 interface with no network info reads back with a null NetInfo.
            ni.networkInfoInterfaces.Add(new NetworkInfoInterfaceData(0, (byte)NETWORK_ID.RS232, null));
            ni = RoundTrip(ni);
            Assert.IsInstanceOf<TCPIPNetworkInfo>(((NetworkInfoInterfaceData)ni.networkInfoInterfaces[0]).NetInfo);
            Assert.IsNull(((NetworkInfoInterfaceData)ni.networkInfoInterfaces[1]).NetInfo);

            foreach (bool asString in new[] { true, false })
            {
                M_IQDATA_SETVENUETABLE table = new M_IQDATA_SETVENUETABLE();
                table.AsString = asString;
                // AsString chooses whether an action recalls by name or by number; the other field
                // reads back as null or 0.
                table.Mappings = new[] { new VenueMapping(4, new[] { asString ? new VenueAction("Scene 2", 1, 3) : new VenueAction(12, 1, 3) }, asString) };
                VenueAction act = RoundTrip(table).Mappings[0]._actions[0];
                Assert.AreEqual(asString, act._lrIsString);
                Assert.AreEqual(asString ? "Scene 2" : null, act._localRecallString);
                Assert.AreEqual(asString ? 0 : 12, act._localRecallUWord);
                Assert.AreEqual(3, act._action);
            }
        }

        private static byte[] Slice(byte[] b, int start, int length)
        {
            byte[] r = new byte[length];
            Array.Copy(b, start, r, 0, length);
            return r;
        }

        // The job of issue B: two applications on one Router.

        /// <summary>
        /// What one application's messaging raised, by event name, in order.
        /// </summary>
        internal class Inbox
        {
            /// <summary>
            /// One queue per event name, filled by the messaging's threads and emptied by the test.
            /// </summary>
            private readonly Dictionary<string, Queue<object[]>> _events = new Dictionary<string, Queue<object[]>>();

            public void Put(string name, params object[] args)
            {
                lock (_events)
                {
                    if (!_events.ContainsKey(name))
                        _events[name] = new Queue<object[]>();
                    _events[name].Enqueue(args);
                    // Every waiter wakes and checks its own queue.
                    Monitor.PulseAll(_events);
                }
            }

            /// <summary>
            /// Waits up to seconds for the next event of that name, releasing the lock while it
            /// waits. On time-out the test fails.
            /// </summary>
            public object[] Take(string name, int seconds = 10)
            {
                DateTime end = DateTime.Now.AddSeconds(seconds);
                lock (_events)
                {
                    while (!_events.ContainsKey(name) || _events[name].Count == 0)
                    {
                        if (DateTime.Now > end || !Monitor.Wait(_events, end - DateTime.Now))
                            Assert.Fail("no " + name + " arrived");
                    }
                    return _events[name].Dequeue();
                }
            }
        }

        /// <summary>
        /// Each handler puts its event under the name Take uses, with the arguments the tests read
        /// by position.
        /// </summary>
        internal static Inbox Listen(IQMessaging m)
        {
            Inbox inbox = new Inbox();
            m.ReceiveDisco += (node, cost, guid, max, netId, dest, src, flags, netInfo) => inbox.Put("Disco", node, max, src);
            m.ReceiveDiscoInfo += (node, cost, guid, max, netId, dest, src, flags, netInfo) => inbox.Put("DiscoInfo", node, src);
            m.ReceiveHelloQuery += (dest, src, flags, sessionNo, flagMask) => inbox.Put("Hello", src, sessionNo);
            // The thread is kept so a test can see which thread raised the event.
            m.ReceiveGoodbye += (dest, src, flags) => inbox.Put("Goodbye", src, Thread.CurrentThread);
            m.ReceiveGetAttributes += (aids, dest, src, flags) => inbox.Put("GetAttributes", aids, src);
            m.ReceiveGetAttributesInfo += (attribs, dest, src, flags) => inbox.Put("GetAttributesInfo", attribs);
            m.ReceiveMultiSvSet += (svs, dest, src, flags) => inbox.Put("MultiSvSet", svs, dest);
            m.ReceiveMultiSvGet += (ids, dest, src, flags) => inbox.Put("MultiSvGet", ids);
            m.ReceiveMultiSvGetInfo += (svs, dest, src, flags) => inbox.Put("MultiSvGetInfo", svs);
            m.ReceiveHelloError += (dest, src, flags, sessionNo, flagMask) => inbox.Put("HelloError", src);
            m.ReceiveEndCreateVD += (dest, src, flags, vd) => inbox.Put("EndCreateVD", vd);
            m.ReceiveACK += header => inbox.Put("ACK", header);
            return inbox;
        }

        /// <summary>
        /// Two applications on one router: a at node 0x0101, b at 0x0202; state variable sets reach b's
        /// handlers at b's meter rate.
        /// </summary>
        private static void OnOneRouter(int meterRate, Action<IQMessaging, Inbox, IQMessaging, Inbox> exchange, ISynchronizeInvoke syncB = null)
        {
            Router router = new Router(null);
            IQMessaging a = new IQMessaging(null, router.OpenGUIConnection(0x0101, Guid.NewGuid().ToByteArray()), null);
            // Only b gets the synchronizer, so only b's events are moved to its thread.
            IQMessaging b = new IQMessaging(syncB, router.OpenGUIConnection(0x0202, Guid.NewGuid().ToByteArray()), null);
            Inbox inA = Listen(a), inB = Listen(b);
            a.Start(50, 0, 0);
            b.Start(meterRate, 0, 0);
            try
            {
                exchange(a, inA, b, inB);
            }
            finally
            {
                a.Stop();
                b.Stop();
                // Both applications stop before the router's links close.
                router.CloseAllConnections();
            }
        }

        /// <summary>
        /// Node-only addresses, with virtual device and object 0.
        /// </summary>
        private static readonly IQNetAddress toA = new IQNetAddress(0x0101), toB = new IQNetAddress(0x0202);

        [Test]
        public void TwoApplicationsOnOneRouterExchangeTheirMessages()
        {
            OnOneRouter(50, (a, inA, b, inB) =>
            {

                Assert.IsTrue(a.SendDisco(new IQNetAddress(0xFFFF), 10000));
                object[] disco = inB.Take("Disco");
                // As Listen puts them, index 0 is the sender's node and index 2 its address.
                Assert.AreEqual(0x0101, disco[0]);
                Assert.AreEqual(toA, disco[2]);
                b.SendDiscoInfo(toA, 10000);
                Assert.AreEqual(0x0202, inA.Take("DiscoInfo")[0]);

                a.SendHello(toB, 5);
                object[] hello = inB.Take("Hello");
                Assert.AreEqual(toA, hello[0]);
                Assert.AreEqual(5, hello[1]);

                a.SendGetAttributes(new ushort[] { 1, 3 }, toB);
                Assert.AreEqual(new ushort[] { 1, 3 }, inB.Take("GetAttributes")[0]);
                b.SendGetAttributesInfo(new ATTRIB_DATA[] {
                    new ATTRIB_DATA(eNmAttributes.Name, eSvValueTypes.String, "Amp B"),
                    new ATTRIB_DATA(eNmAttributes.SerialNumber, eSvValueTypes.Block, new byte[] { 1, 2, 3 }) }, toA);
                ATTRIB_DATA[] attribs = (ATTRIB_DATA[])inA.Take("GetAttributesInfo")[0];
                Assert.AreEqual("Amp B", attribs[0].Val);
                Assert.AreEqual(new byte[] { 1, 2, 3 }, attribs[1].Val);

                a.SendMultiSvSet(new SV_DATA_VAL[] { new SV_DATA_VAL(7, eSvValueTypes.Float, 0.25f) }, new IQNetAddress(0x0202, 0x01000005));
                object[] set = inB.Take("MultiSvSet");
                Assert.AreEqual(0.25f, ((SV_DATA_VAL[])set[0])[0].Val);
                Assert.AreEqual(1, ((IQNetAddress)set[1]).vd);

                a.SendMultiSvGet(new ushort[] { 7 }, toB);
                Assert.AreEqual(new ushort[] { 7 }, inB.Take("MultiSvGet")[0]);
                b.SendMultiSvGetInfo(new SV_DATA_VAL[] { new SV_DATA_VAL(7, eSvValueTypes.ULong, 42u) }, toA);
                Assert.AreEqual(42u, ((SV_DATA_VAL[])inA.Take("MultiSvGetInfo")[0])[0].Val);

                // longer than the application node's maximum payload: split by the router, put together again
                SV_DATA_VAL[] many = new SV_DATA_VAL[14000];
                for (ushort i = 0; i < many.Length; i++)
                    many[i] = new SV_DATA_VAL(i, eSvValueTypes.UWord, (ushort)(i * 3));
                a.SendMultiSvSet(many, toB);
                SV_DATA_VAL[] got = (SV_DATA_VAL[])inB.Take("MultiSvSet")[0];
                Assert.AreEqual(many.Length, got.Length);
                // 13999 * 3 is 41997, which fits a UWord, so no value wrapped.
                Assert.AreEqual((ushort)(13999 * 3), got[13999].Val);

                b.SendGoodbye(toA);
                Assert.AreEqual(toB, inA.Take("Goodbye")[0]);
            });
        }

        [Test]
        public void AcknowledgementsAndErrorsAnswerTheirMessage()
        {
            OnOneRouter(50, (a, inA, b, inB) =>
            {
                // asked for an acknowledgement, b answers with one naming the message
                a.SendEndCreateVD(toB, a.MyAddress, FLAGS.IQMSGFLAG_REQACK, 3);
                Assert.AreEqual(3, inB.Take("EndCreateVD")[0]);
                IQNetHeader ack = (IQNetHeader)inA.Take("ACK")[0];
                Assert.AreEqual((ushort)METHODS.IQMSG_ENDCREATEVD, ack.Method);
                Assert.AreEqual(toB, ack.Src);

                // an error answer to a hello is the hello's error event
                IQFRAME answer = IQMessaging.CreateFrame((ushort)METHODS.IQMSG_HELLO, toA, toB, 0);
                Assert.IsTrue(b.SendErrorMessageHeaderOK(answer, 9, "busy", false));
                Assert.AreEqual(toB, inA.Take("HelloError")[0]);
            });
        }

        /// <summary>
        /// A synchronizer that runs what it is given on a thread of its own, as a window runs it on its own.
        /// </summary>
        private class OwnThread : ISynchronizeInvoke
        {
            /// <summary>
            /// BeginInvoke queues work for one background thread that runs it in order. Invoke
            /// throws, so only BeginInvoke can carry events here.
            /// </summary>
            private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
            public readonly Thread Thread;

            public OwnThread()
            {
                Thread = new Thread(() => { foreach (Action work in _work.GetConsumingEnumerable()) work(); });
                // A background thread, so its endless loop over the queue doesn't keep the process
                // alive.
                Thread.IsBackground = true;
                Thread.Start();
            }

            public bool InvokeRequired { get { return Thread.CurrentThread != Thread; } }
            /// <summary>
            /// Returns null; EndInvoke ignores it.
            /// </summary>
            public IAsyncResult BeginInvoke(Delegate method, object[] args) { _work.Add(() => method.DynamicInvoke(args)); return null; }
            public object EndInvoke(IAsyncResult result) { return null; }
            public object Invoke(Delegate method, object[] args) { throw new NotSupportedException(); }
        }

        [Test]
        public void EventsAreRaisedOnTheSynchronizersThread()
        {
            OwnThread window = new OwnThread();
            OnOneRouter(50, (a, inA, b, inB) =>
            {
                a.SendGoodbye(toB);
                Assert.AreSame(window.Thread, inB.Take("Goodbye")[1]);
            }, window);
        }

        [Test]
        public void StateVariableSetsArePassedOnAtTheMeterRateLatestFirst()
        {
            // With b's meter rate at 1500, the sets wait for b's next tick. 20 comes first, at
            // least 700 ms after sending, and the next set taken is 30, so 10 is not passed on
            // before them.
            OnOneRouter(1500, (a, inA, b, inB) =>
            {
                Thread.Sleep(200);
                a.SendMultiSvSet(new SV_DATA_VAL[] { new SV_DATA_VAL(1, eSvValueTypes.UByte, (byte)10) }, toB);
                a.SendMultiSvSet(new SV_DATA_VAL[] { new SV_DATA_VAL(1, eSvValueTypes.UByte, (byte)20) }, toB);
                DateTime sent = DateTime.Now;
                Assert.AreEqual((byte)20, ((SV_DATA_VAL[])inB.Take("MultiSvSet")[0])[0].Val);
                Assert.Greater((DateTime.Now - sent).TotalMilliseconds, 700);
                a.SendMultiSvSet(new SV_DATA_VAL[] { new SV_DATA_VAL(1, eSvValueTypes.UByte, (byte)30) }, toB);
                Assert.AreEqual((byte)30, ((SV_DATA_VAL[])inB.Take("MultiSvSet")[0])[0].Val);
            });
        }

        /// <summary>
        /// One HiQnet node in an application domain of its own (the code keeps its router and transports in
        /// statics, one set a node): a Router with an application (IQMessaging) and an IQTCP at node address
        /// `node` on loopback address `ip`, whose broadcasts go to `peer`. What its application and router
        /// receive is handed out as text.
        /// </summary>
        public class LoopbackNode : MarshalByRefObject
        {
            /// <summary>
            /// AppDomain statics such as Router.NetworkPrefs are per domain, so each node keeps its
            /// own.
            /// </summary>
            private Router _router;
            private IQMessaging _app, _holder;
            private Inbox _inbox;
            private byte[] _guid = Guid.NewGuid().ToByteArray();

            public static LoopbackNode Create(string ip, string peer, ushort node)
            {
                AppDomain domain = AppDomain.CreateDomain("node " + ip, null, AppDomain.CurrentDomain.SetupInformation);
                LoopbackNode n = (LoopbackNode)domain.CreateInstanceAndUnwrap(typeof(LoopbackNode).Assembly.FullName, typeof(LoopbackNode).FullName);
                n.Start(ip, peer, node);
                return n;
            }

            private void Start(string ip, string peer, ushort node)
            {
                NetworkPreferences prefs = new NetworkPreferences();
                prefs.BroadcastAddress = peer;
                prefs.LoopbackAddress = ip;
                prefs.LoopbackOnly = true;
                Router.NetworkPrefs = prefs;
                _router = new Router(null);
                _app = new IQMessaging(null, _router.OpenGUIConnection(node, _guid), null);
                _inbox = Listen(_app);
                _router.NetworkConnectionActive += (n, guid) => _inbox.Put("Online", n);
                _router.NetworkConnectionInactive += (n, guid) => _inbox.Put("Offline", n);
                _app.Start(50, 0, 0);
            }

            /// <summary>
            /// A second application, at `node`, that answers a request for its address as DiscoveryManager does.
            /// </summary>
            public void Hold(ushort node)
            {
                _holder = new IQMessaging(null, _router.OpenGUIConnection(node, Guid.NewGuid().ToByteArray()), null);
                // Answers only a request for its own node, by broadcasting that the address is
                // used. Every request is recorded.
                _holder.ReceiveRequestAddress += (address, dest, src, flags) =>
                {
                    if (address == _holder.MyNode)
                        _holder.SendAddressUsed(new IQNetAddress(0xFFFF), new IQNetAddress(address), 0);
                    _inbox.Put("RequestAddress", address);
                };
                _holder.Start(50, 0, 0);
            }

            public void OpenTCP()
            {
                // The TCP link opens on the node's own loopback address.
                Assert.IsNull(_router.OpenTCPConnection(Router.NetworkPrefs.LoopbackAddress, IQTCP.defaultPort, _app.MyNode, false, 5000, _guid));
            }

            public void ReadStaticRoutes(string path)
            {
                StaticRouteCollection.GetInstance().ReadFile(path);
            }

            public void OpenProxy(string ip, ushort port)
            {
                _router.AttemptTCPProxyConnection(IQTCP.defaultPort, _app.MyNode, ip, port, false, 5000, _guid);
            }

            public void Disco() { _app.SendDisco(new IQNetAddress(0xFFFF), 10000); }
            public void Hello(ushort to, ushort session) { _app.SendHello(new IQNetAddress(to), session); }
            public void Goodbye(ushort to) { _app.SendGoodbye(new IQNetAddress(to)); }
            public void SvSet(ushort to, uint obj, ushort id, float val) { _app.SendMultiSvSet(new SV_DATA_VAL[] { new SV_DATA_VAL(id, eSvValueTypes.Float, val) }, new IQNetAddress(to, obj)); }
            public void SvGet(ushort to, ushort id) { _app.SendMultiSvGet(new ushort[] { id }, new IQNetAddress(to)); }
            public void SvGetInfo(ushort to, ushort id, uint val) { _app.SendMultiSvGetInfo(new SV_DATA_VAL[] { new SV_DATA_VAL(id, eSvValueTypes.ULong, val) }, new IQNetAddress(to)); }

            /// <summary>
            /// The arguments of the next `name` event, as text; array items as id=value.
            /// </summary>
            public string Take(string name, int seconds = 10)
            {
                // The arguments of one event, joined with spaces.
                return string.Join(" ", Array.ConvertAll(_inbox.Take(name, seconds), Text));
            }

            private static string Text(object o)
            {
                if (o is ushort[])
                    return string.Join(",", (ushort[])o);
                if (o is SV_DATA_VAL[])
                    return string.Join(",", Array.ConvertAll((SV_DATA_VAL[])o, sv => sv.ID + "=" + sv.Val));
                // Invariant culture, so 0.25 is written with a dot on any machine.
                return Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Negotiates a node address before going online; the status and the address.
            /// </summary>
            public string Negotiate()
            {
                AddressNegotiator negotiator = new AddressNegotiator(false);
                return negotiator.NegotiateNodeAddress() + " " + negotiator.NodeAddress;
            }

            public void SilenceKeepAlives()
            {
                // Router.DisableKeepAlives is static, so it silences the whole node in this
                // domain.
                Router.DisableKeepAlives();
            }

            public void Close()
            {
                _app.Stop();
                if (_holder != null)
                    _holder.Stop();
                _router.CloseAllConnections();
            }
        }

        private static void TwoNodes(Action<LoopbackNode, LoopbackNode> exchange)
        {
            // Each node broadcasts to the other's address.
            LoopbackNode a = LoopbackNode.Create("127.0.0.1", "127.0.0.2", 0x0101);
            LoopbackNode b = LoopbackNode.Create("127.0.0.2", "127.0.0.1", 0x0202);
            try
            {
                exchange(a, b);
            }
            finally
            {
                a.Close();
                b.Close();
            }
        }

        /// <summary>
        /// A's disco query reaches B over UDP; B opens the TCP link, and both see each other online.
        /// </summary>
        private static void DiscoverAndExchange(LoopbackNode a, LoopbackNode b)
        {
            a.OpenTCP();
            b.OpenTCP();
            a.Disco();
            Exchange(a, b);
        }

        /// <summary>
        /// Once linked, both see each other online; hello and state variables go both ways.
        /// </summary>
        private static void Exchange(LoopbackNode a, LoopbackNode b)
        {
            // 257 and 514 are nodes 0x0101 and 0x0202 as decimal text.
            Assert.AreEqual("257", b.Take("Online"));
            Assert.AreEqual("514", a.Take("Online"));
            a.Hello(0x0202, 5);
            // An address reads as node, virtual device and object in hex: 0101.00.000000 is node
            // 0x0101 itself.
            Assert.AreEqual("0101.00.000000 5", b.Take("Hello"));
            b.Hello(0x0101, 6);
            Assert.AreEqual("0202.00.000000 6", a.Take("Hello"));
            a.SvSet(0x0202, 0x01000005, 7, 0.25f);
            // 0202.01.000005 is node 0x0202, virtual device 1, object 5.
            Assert.AreEqual("7=0.25 0202.01.000005", b.Take("MultiSvSet"));
            // the link began with A's transport asking B for no state variable, to start B's keep-alives
            Assert.AreEqual("", b.Take("MultiSvGet"));
            a.SvGet(0x0202, 7);
            Assert.AreEqual("7", b.Take("MultiSvGet"));
            b.SvGetInfo(0x0101, 7, 42);
            Assert.AreEqual("7=42", a.Take("MultiSvGetInfo"));
        }

        [Test]
        public void TwoNodesOnLoopbackTalkOverTcpUntilOneSaysGoodbye()
        {
            TwoNodes((a, b) =>
            {
                DiscoverAndExchange(a, b);
                a.Goodbye(0x0202);
                Assert.AreEqual("0101.00.000000", b.Take("Goodbye").Split(' ')[0]);
                Assert.AreEqual("257", b.Take("Offline"));
                Assert.AreEqual("514", a.Take("Offline"));
            });
        }

        [Test]
        public void ANodeThatFallsSilentGoesOfflineAfterItsTimeOut()
        {
            TwoNodes((a, b) =>
            {
                DiscoverAndExchange(a, b);
                b.SilenceKeepAlives();
                DateTime silent = DateTime.Now;
                // Waits up to 40 seconds; going offline must take more than 15.
                Assert.AreEqual("514", a.Take("Offline", 40));
                Assert.Greater((DateTime.Now - silent).TotalSeconds, 15);
                Assert.AreEqual("257", b.Take("Offline"));
            });
        }

        [Test]
        public void AddressNegotiationGivesUpAnAddressAnotherNodeHoldsAndSettlesOnAFreeOne()
        {
            LoopbackNode a = LoopbackNode.Create("127.0.0.1", "127.0.0.2", 0x0101);
            LoopbackNode b = LoopbackNode.Create("127.0.0.2", "127.0.0.1", 0x0202);
            try
            {
                System.Threading.Tasks.Task<string> negotiation;
                ushort held;
                // This socket takes UDP port 3804 on B's address before B opens its link, to catch
                // A's first address request. It is closed before B's link needs the port.
                using (UdpClient wire = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 3804)))
                {
                    // Negotiation blocks while it waits for answers, so it runs on a task.
                    negotiation = System.Threading.Tasks.Task.Run(() => a.Negotiate());
                    IPEndPoint from = null;
                    // Receive throws if nothing comes within 5 seconds.
                    wire.Client.ReceiveTimeout = 5000;
                    byte[] bytes = wire.Receive(ref from);
                    IQNetHeader header = new IQNetHeader(bytes);
                    Assert.AreEqual((ushort)METHODS.IQMSG_REQUESTADDRESS, header.Method);
                    M_IQDATA_REQUESTADDRESS request = new M_IQDATA_REQUESTADDRESS();
                    // The payload starts after the header's own length.
                    request.FromByteArray(Slice(bytes, (int)header.HeaderLen, bytes.Length - (int)header.HeaderLen));
                    request.Twiddle();
                    held = request.Address;
                }
                // B holds the address A asked for first, and says so when A asks again
                b.Hold(held);
                b.OpenTCP();
                // B's holder sees A ask again for the held address.
                Assert.AreEqual(held.ToString(), b.Take("RequestAddress"));
                Assert.IsTrue(negotiation.Wait(30000));
                string[] result = negotiation.Result.Split(' ');
                Assert.AreEqual("Success", result[0]);
                Assert.AreNotEqual(held.ToString(), result[1]);
                // A also asks for the address it settles on, and B sees that request.
                Assert.AreEqual(result[1], b.Take("RequestAddress"));
            }
            finally
            {
                a.Close();
                b.Close();
            }
        }

        [Test]
        public void ANodeTheBroadcastDoesNotReachIsFoundThroughItsStaticRoute()
        {
            string routes = System.IO.Path.GetTempFileName();
            // The line that isn't an address must not stop the file being read.
            System.IO.File.WriteAllLines(routes, new[] { "127.0.0.2", "not an address" });
            LoopbackNode a = LoopbackNode.Create("127.0.0.1", "127.0.0.3", 0x0101);
            LoopbackNode b = LoopbackNode.Create("127.0.0.2", "127.0.0.1", 0x0202);
            try
            {
                a.ReadStaticRoutes(routes);
                // B opens its link first so it is listening when A tries the route.
                b.OpenTCP();
                a.OpenTCP();
                Assert.AreEqual("257", b.Take("Online"));
                Assert.AreEqual("514", a.Take("Online"));
            }
            finally
            {
                a.Close();
                b.Close();
                System.IO.File.Delete(routes);
            }
        }

        [Test]
        public void TheProxyLinkCarriesTheSameMessages()
        {
            // the proxy at 127.0.0.2:3805 reaches B; the disco A sends for the proxy's own network (M_SENDDATA,
            // its first message) finds nobody else there
            TcpListener proxy = new TcpListener(IPAddress.Parse("127.0.0.2"), 3805);
            // ReuseAddress lets the listener bind again while a socket from an earlier run lingers
            // on the port.
            proxy.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            proxy.Start();
            new Thread(() =>
            {
                Socket fromA = proxy.AcceptSocket();
                Socket toB = new Socket(SocketType.Stream, ProtocolType.Tcp);
                toB.Connect("127.0.0.2", 3804);
                // A's first message is read and dropped. Its six leading bytes hold the version,
                // the header length and the four-byte big-endian message length, and the rest of
                // the message is that length minus 6.
                byte[] head = Receive(fromA, 6);
                Receive(fromA, ((head[2] << 24) | (head[3] << 16) | (head[4] << 8) | head[5]) - 6);
                // One pipe per direction; each closes its destination when its source ends.
                new Thread(() => Pipe(toB, fromA)) { IsBackground = true }.Start();
                Pipe(fromA, toB);
            }) { IsBackground = true }.Start();
            try
            {
                TwoNodes((a, b) =>
                {
                    b.OpenTCP();
                    a.OpenProxy("127.0.0.2", 3805);
                    Exchange(a, b);
                });
            }
            finally
            {
                proxy.Stop();
            }
        }

        private static byte[] Receive(Socket s, int count)
        {
            byte[] b = new byte[count];
            // Receive may return fewer bytes than asked, so it loops until count bytes have come.
            for (int got = 0; got < count; )
                got += s.Receive(b, got, count - got, SocketFlags.None);
            return b;
        }

        private static void Pipe(Socket from, Socket to)
        {
            byte[] buffer = new byte[4096];
            try
            {
                // Receive returns 0 once the other side has closed.
                for (int n; (n = from.Receive(buffer)) > 0; )
                    to.Send(buffer, n, SocketFlags.None);
            }
            catch (Exception)
            {
            }
            // Closing the destination also ends the pipe running the other way, whose reads then
            // fail on this socket.
            to.Close();
        }
    }
}
