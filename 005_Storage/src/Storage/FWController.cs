/*
 * Drives firmware updates for many devices from a single controller thread, using a shared
 * dictionary of NodeFirmwareUpdate objects keyed by node address. Callers register each device
 * with AddFirmwareUpdateObject, attach the message handlers with Init, and then start the loop
 * with BeginFirmwareUpdate; Term stops the loop and detaches the handlers. Each pass of the loop
 * counts the work in progress, starts TFTP threads and HiQnet sessions up to two caps, and then
 * sends the next HiQnet flash command to every device whose state is IOReady. Incoming ACKs move a
 * device's state back to IOReady through a small transition table and wake the loop through a
 * shared AutoResetEvent. End-of-session replies are passed to the GUI through events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.FirmwareUpdate;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Spawns the one host-side thread per device to be updated,
    /// controls the parallelization, controls the state machine,
    /// receives and processes the incoming HiQnet messages not part
    /// of the state machine.
    /// </summary>
    public class FWController
    {
        /// <summary>
        /// Upper bound on TFTP threads counted as running at once; within a pass, no new thread
        /// starts once the count reaches 30.
        /// </summary>
        const int GATE_NUM_TFTP_THREADS = 30;
        /// <summary>
        /// Upper bound on HiQnet sessions counted as in progress; within a pass, new sessions start
        /// only while fewer than 70 are active.
        /// </summary>
        const int GATE_NUM_HIQNET_OBJECTS = 70;
        /// <summary>
        /// Both counters are rebuilt from zero at the start of every loop pass under the dictionary
        /// lock, so they hold meaning only within that pass.
        /// </summary>
        private int _gateNumberTFTPThreads = 0;
        private int _gateNumberActiveHiQnetObjects = 0;
        
        private IQMessaging _messaging;
        private Router _router;
        
        /// <summary>
        /// Every access goes through a lock on this dictionary, because the ACK handler, the TFTP
        /// end callback and the public methods run on threads other than the controller loop.
        /// Adding an address that is already present replaces the earlier object.
        /// </summary>
        private Dictionary<ushort, NodeFirmwareUpdate> _nodeFirmwareUpdate = new Dictionary<ushort, NodeFirmwareUpdate>();
        
        private ThreadStart _controllerThreadStart;
        private Thread _controllerThread;
        /// <summary>
        /// States of one device's HiQnet session. The loop sends a command to a device only in
        /// IOReady, and each AckWait state holds back further sends until the matching ACK arrives.
        /// </summary>
        public enum FWState : int
        {
            InvalidFWState = 0,
            FlashStartAckWait,
            FlashEndAckWait,
            FlashEraseAckWait,
            FlashWriteAckWait,
            IOReady,
            NumFWStates
        }
        /// <summary>
        /// Events fed into the transition table, chosen from the method code of a received ACK.
        /// </summary>
        private enum FWStateChange : int
        {
            InvalidFWStateChange = 0,
            FlashStartAckRecvd,
            FlashEndAckRecvd,
            FlashEraseAckRecvd,
            FlashWriteAckRecvd,
            NumFWStateChanges
        }
        private FWStateTransitionTable _stateTransitionTable;
        private class FWStateTransitionTable
        {
            /// <summary>
            /// Each row maps one waiting state plus its matching ACK back to IOReady; no other
            /// pairing has a row.
            /// </summary>
            private FWStateTransitionRow[] _table =
            {
                 new FWStateTransitionRow( FWState.FlashStartAckWait,		                FWStateChange.FlashStartAckRecvd,		                FWState.IOReady                    ),
                 new FWStateTransitionRow( FWState.FlashEndAckWait,		                    FWStateChange.FlashEndAckRecvd,		                    FWState.IOReady                    ),
                 new FWStateTransitionRow( FWState.FlashEraseAckWait,		                FWStateChange.FlashEraseAckRecvd,		                FWState.IOReady                    ),
                 new FWStateTransitionRow( FWState.FlashWriteAckWait,		                FWStateChange.FlashWriteAckRecvd,		                FWState.IOReady                    )
            };
            /// <summary>
            /// Searches the rows in order. For example, FlashWriteAckWait with FlashWriteAckRecvd
            /// yields IOReady, while the same ACK in FlashStartAckWait matches no row and yields
            /// InvalidFWState, which the loop never treats as ready.
            /// </summary>
            public FWState PerformStateTransition(FWState currentState, FWStateChange stateChange)
            {
                for (int i = 0; i < _table.Length; ++i)
                {
                    if (_table[i].currentState == currentState && _table[i].stateChange == stateChange)
                        return _table[i].nextState;
                }
                return FWState.InvalidFWState;
            }
            private struct FWStateTransitionRow
            {
                public FWStateTransitionRow(FWState c, FWStateChange s, FWState n) 
                {
                    currentState = c; stateChange = s; nextState = n;
                }
                public FWState currentState;
                public FWStateChange stateChange;
                public FWState nextState;
            }
        }

        /// <summary>
        /// Auto-reset signal that wakes the controller loop. It is set by the ACK handler, by the
        /// TFTP end callback and by the loop itself when a device can send again without waiting.
        /// Several Sets before one WaitOne wake the loop only once, which is enough because each
        /// pass visits every device.
        /// </summary>
        private AutoResetEvent _notificationEvent = new AutoResetEvent(false);
        private DateTime _lastGUINotification = DateTime.MinValue;
        
        /// <summary>
        /// Primary means of communicating with the GUI.
        /// </summary>
        public event UpdateDeviceStatusDelegate statusUpdate;
        
        /// <summary>
        /// Raised with the node address and a status text when a device reports a failed end of its
        /// flash session.
        /// </summary>
        public event AbortUpdateProcessDelegate abortUpdate;
        
        /// <summary>
        /// Raised with the node address when a device reports a successful end of its flash
        /// session, just after a final 100 percent status update.
        /// </summary>
        public event DeviceUpdateCompletedDelegate completeUpdate;
        


        /// <summary>
        /// Only stores its collaborators; no message handlers are attached until Init runs.
        /// </summary>
        public FWController(IQMessaging messaging, Router router)
        {
            _messaging = messaging;
            _router = router;
            _stateTransitionTable = new FWStateTransitionTable();
        }

        /// <summary>
        /// Must run before BeginFirmwareUpdate; without these handlers ACKs never reach the state
        /// machine, and devices stay in their wait states.
        /// </summary>
        public void Init()
        {
            _messaging.ReceiveACK +=             new IQMessaging.ReceiveACKHandler(MessagingReceiveACK);
            _messaging.ReceiveEndFlashSessionInfo += new IQMessaging.ReceiveEndFlashSessionInfoHandler(MessagingReceiveEndFlashSessionInfo);
        }

        /// <summary>
        /// Interrupt breaks the loop out of WaitOne with a ThreadInterruptedException, which the
        /// loop catches, so Join returns once the thread exits. Removal with a fresh delegate
        /// instance works because delegates compare equal by target and method.
        /// </summary>
        public void Term()
        {
            if (_controllerThread != null && _controllerThread.IsAlive)
            {
                _controllerThread.Interrupt();
                _controllerThread.Join();
            }
            _messaging.ReceiveACK -= new IQMessaging.ReceiveACKHandler(MessagingReceiveACK);
            _messaging.ReceiveEndFlashSessionInfo -= new IQMessaging.ReceiveEndFlashSessionInfoHandler(MessagingReceiveEndFlashSessionInfo);
        }

        /// <summary>
        /// Status 1 counts as success. Any other value is reported as an abort with the status in
        /// four hex digits; for example, 5 becomes "Status=0x0005".
        /// </summary>
        private void MessagingReceiveEndFlashSessionInfo(IQNetHeader Header, UInt16 Status)
        {
            if (Status == 1)
            {
                if (statusUpdate != null)
                {
                    // send the last progress message to the GUI
                    statusUpdate(Header.Src.node, 100);
                }
                if (completeUpdate != null)
                {
                    completeUpdate(Header.Src.node);
                }
            }
            else
            {
                if (abortUpdate != null)
                {
                    abortUpdate(Header.Src.node,"Status=0x" + Status.ToString("X4"));
                }
            }

        }

        /// <summary>
        /// Runs on the messaging side rather than on the controller thread. ACKs from nodes that
        /// are not in the dictionary are ignored.
        /// </summary>
        private void MessagingReceiveACK(IQNetHeader Header)
        {
            NodeFirmwareUpdate nfu = null;
            lock (_nodeFirmwareUpdate)
            {
                if (!_nodeFirmwareUpdate.TryGetValue(Header.Src.node, out nfu))
                {
                    // do not report a problem here. we do not care about ACKs
                    // now for e.g. GateChanges, etc...
                    return;
                }
            }
            // A method code other than the four listed leaves the change invalid, so the
            // transition yields InvalidFWState for this device.
            FWStateChange firmwareUpdateCommand = FWStateChange.InvalidFWStateChange;
            switch (Header.Method)
            {
                case 303:
                    firmwareUpdateCommand = FWStateChange.FlashEraseAckRecvd;
                    break;
                case 304:
                    firmwareUpdateCommand = FWStateChange.FlashWriteAckRecvd;
                    break;
                case 301:
                    firmwareUpdateCommand = FWStateChange.FlashStartAckRecvd;
                    break;
                case 302:
                    firmwareUpdateCommand = FWStateChange.FlashEndAckRecvd;
                    break;
            }
            lock (_nodeFirmwareUpdate)
            {
                // Written under the lock because the controller loop reads and writes HiQnetState
                // inside the same lock.
                nfu.HiQnetState = _stateTransitionTable.PerformStateTransition(nfu.HiQnetState, firmwareUpdateCommand);
            }
            // Wakes the controller loop so a device that is back in IOReady gets its next command.
            _notificationEvent.Set();
        }
        /// <summary>
        /// Adds or replaces the entry for a node. This can run while the loop is active, and the
        /// entry is picked up on the next pass.
        /// </summary>
        public void AddFirmwareUpdateObject(ushort nodeAddress, NodeFirmwareUpdate nfu)
        {
            lock (_nodeFirmwareUpdate)
            {
                _nodeFirmwareUpdate[nodeAddress] = nfu;
            }
        }
        /// <summary>
        /// Starts the controller loop on its own named thread; Term interrupts the thread and joins
        /// it.
        /// </summary>
        public void BeginFirmwareUpdate()
        {
            _controllerThreadStart = new ThreadStart(ControllerThread);
            _controllerThread = new Thread(_controllerThreadStart);
            _controllerThread.Name = "Firmware Update";
            _controllerThread.Start();
        }
        /// <summary>
        /// Unknown addresses are ignored. The abort is passed to the device object only while its
        /// RunThreads flag is set.
        /// </summary>
        public void AbortFirmwareUpdate(UInt16 nodeAddress)
        {
            NodeFirmwareUpdate nfu = null;
            lock (_nodeFirmwareUpdate)
            {
                if (!_nodeFirmwareUpdate.TryGetValue(nodeAddress, out nfu))
                {
                    return;
                }
            }
            if (nfu.RunThreads)
                nfu.AbortUpdating();
        }
        /// <summary>
        /// Each wake-up runs one pass: recount active work, start TFTP threads, start HiQnet
        /// sessions, step each ready HiQnet device by one command, then block on the event. An
        /// interrupt or abort ends the loop quietly, and any other exception is logged and also
        /// ends it.
        /// </summary>
        private void ControllerThread()
        {
            try
            {
                while (true)
                {
                    lock (_nodeFirmwareUpdate)
                    {
                        _gateNumberTFTPThreads = 0;
                        _gateNumberActiveHiQnetObjects = 0;
                        foreach (KeyValuePair<UInt16, NodeFirmwareUpdate> kvp in _nodeFirmwareUpdate)
                        {
                            NodeFirmwareUpdate nfu = kvp.Value;
                            // A TFTP device counts as active while its thread is alive and not
                            // ending. Otherwise, a HiQnet device counts while its command index
                            // lies within 0 through LargestCommandIndex.
                            if (nfu.bundle.useTFTP &&
                                nfu.t != null &&
                                nfu.t.IsAlive &&
                                !nfu.ThreadEnding
                                )
                            {
                                _gateNumberTFTPThreads++;
                            }
                            else if (nfu.bundle.useHiQnet && nfu.CurrentCommandIndex >= 0 && nfu.CurrentCommandIndex <= nfu.LargestCommandIndex)
                            {
                                _gateNumberActiveHiQnetObjects++;
                            }
                        }
                        // Starts TFTP threads for devices that have none yet until the count
                        // reaches GATE_NUM_TFTP_THREADS. For example, with 28 active, two more
                        // start in this pass and the rest wait for a later pass.
                        foreach (KeyValuePair<UInt16, NodeFirmwareUpdate> kvp in _nodeFirmwareUpdate)
                        {
                            if (_gateNumberTFTPThreads >= GATE_NUM_TFTP_THREADS)
                                break;
                            NodeFirmwareUpdate nfu = kvp.Value;
                            if (nfu.bundle.useTFTP && kvp.Value.t == null)
                            {
                                // The end callback is attached before Start, so even a thread that
                                // finishes at once still wakes the loop.
                                nfu.TFTPThreadEnd += new TFTPThreadEndDelegate(NfuTFTPThreadEnd);
                                nfu.ts = new ThreadStart(nfu.TFTPThread);
                                nfu.t = new Thread(nfu.ts);
                                nfu.t.Name = "Firmware Update";
                                nfu.t.Start();
                                _gateNumberTFTPThreads++;
                            }
                        }
                        foreach (KeyValuePair<UInt16, NodeFirmwareUpdate> kvp in _nodeFirmwareUpdate)
                        {
                            if (_gateNumberActiveHiQnetObjects >= GATE_NUM_HIQNET_OBJECTS)
                                break;
                            NodeFirmwareUpdate nfu = kvp.Value;
                            // A negative command index marks a HiQnet device that has not started.
                            // Starting it sets the index to 0, marks it ready and reports 0
                            // percent.
                            if (nfu.bundle.useHiQnet && nfu.CurrentCommandIndex < 0)
                            {
                                nfu.CurrentCommandIndex = 0;
                                nfu.HiQnetState = FWState.IOReady;
                                statusUpdate(nfu.NodeAddress, 0);
                                // LargestCommandIndex becomes the highest sequence number among
                                // the bundle's commands, which bounds the command walk further
                                // down.
                                foreach (System.Collections.DictionaryEntry de in nfu.bundle.hiQnetCommands)
                                {
                                    FlashCommand fc = (FlashCommand)de.Value;
                                    if (fc.sequence > nfu.LargestCommandIndex)
                                    {
                                        nfu.LargestCommandIndex = fc.sequence;
                                    }
                                }
                                _gateNumberActiveHiQnetObjects++;
                            }
                        }
                        // Only devices in IOReady are stepped, and each gets at most one command
                        // per pass, so all devices move forward side by side.
                        foreach (KeyValuePair<UInt16, NodeFirmwareUpdate> kvp in _nodeFirmwareUpdate)
                        {
                            NodeFirmwareUpdate nfu = kvp.Value;
                            if (nfu.bundle.useHiQnet && nfu.CurrentCommandIndex >= 0 && nfu.CurrentCommandIndex <= nfu.LargestCommandIndex && nfu.HiQnetState == FWState.IOReady)
                            {
                                UInt32 flashEraseAddress;
                                // Queued erase addresses go first. Each is sent with REQACK, and
                                // the device waits for that ACK before anything else is sent to
                                // it.
                                if (nfu.GetFlashEraseCommand(out flashEraseAddress))
                                {
                                    // Send Flash Erase Command
                                    IQMessaging.GlobalMessaging.SendFlashErase(new IQNetAddress(nfu.NodeAddress), IQMessaging.GlobalMessaging.MyAddress, flashEraseAddress, FLAGS.IQMSGFLAG_REQACK);
                                    nfu.HiQnetState = FWState.FlashEraseAckWait;
                                }
                                else
                                {
                                    // Do normal work
                                    UInt16 hiqnetControlFlags = 0x0000;
                                    if (nfu.bundle.useReqAck)
                                    {
                                        hiqnetControlFlags = FLAGS.IQMSGFLAG_REQACK;
                                    }
                                    // A non-null result means the device is partway through a
                                    // firmware file, whose records are handled before the next
                                    // bundle command.
                                    HQFlashCommand hqff = nfu.GetFirmwareFileCmd();
                                    if (hqff != null)
                                    {
                                        // this is a FirmwareFile type command
                                        // handle all cases
                                        switch (hqff.Cmd)
                                        {
                                            case eCmd.Nil:
                                                // Moves on to the next device without sending
                                                // anything for this one.
                                                continue;
                                            case eCmd.Erase:
                                                // Erase addresses from the file are made relative by
                                                // subtracting the current relocation base. They are
                                                // then queued, so the next pass sends them first.
                                                nfu.AddFlashEraseCommand(hqff.Address - nfu.Reloc);
                                                break;
                                            case eCmd.Address:
                                                // Sets the base that is subtracted from later Erase
                                                // and Package addresses.
                                                nfu.Reloc = hqff.Address;
                                                break;
                                            case eCmd.Package:
                                            case eCmd.ResetUnit:
                                                // SetAckForThrottling may add REQACK to the flags,
                                                // and the flags then decide below whether this write
                                                // waits for an ACK.
                                                nfu.SetAckForThrottling(ref hiqnetControlFlags);
                                                IQMessaging.GlobalMessaging.SendFlashWrite(new IQNetAddress(nfu.NodeAddress, 0)
                                                    , new IQNetAddress(IQMessaging.GlobalMessaging.MyNode, 0)
                                                    , hqff.Address - nfu.Reloc, hqff.Data, hiqnetControlFlags);
                                                // The CRC16 accumulates over every data block
                                                // written since StartSession reset it to 0xFFFF;
                                                // EndSession sends the result to the device.
                                                nfu.RunningCheckSum = NodeFirmwareUpdate.CalcCRC16(nfu.RunningCheckSum, hqff.Data);
                                                if ((hiqnetControlFlags & FLAGS.IQMSGFLAG_REQACK) == FLAGS.IQMSGFLAG_REQACK)
                                                {
                                                    nfu.HiQnetState = FWState.FlashWriteAckWait;
                                                }
                                                else
                                                {
                                                    _notificationEvent.Set();
                                                }
                                                nfu.CurrentProgress++;
                                                statusUpdate(nfu.NodeAddress, nfu.CurrentProgressPercent);
                                                break;
                                        }
                                        // A device that is still ready after this record has
                                        // nothing to wait for, so the loop signals itself to run
                                        // another pass.
                                        if (nfu.HiQnetState == FWState.IOReady)
                                        {
                                            _notificationEvent.Set();
                                        }
                                        continue;
                                    }
                                    // Bundle commands are looked up by sequence number as a
                                    // string, and gaps are skipped until a command is found or the
                                    // index passes LargestCommandIndex. For example, with
                                    // sequences 0, 1 and 3, index 2 finds nothing and the walk
                                    // moves straight to 3.
                                    FlashCommand fc = null;
                                    do
                                    {
                                        fc = (FlashCommand)nfu.bundle.hiQnetCommands[nfu.CurrentCommandIndex.ToString()];
                                        nfu.CurrentCommandIndex++;
                                    }
                                    while (fc == null && nfu.CurrentCommandIndex <= nfu.LargestCommandIndex);
                                    if (fc != null)
                                    {
                                        switch (fc.command)
                                        {
                                            case FlashCommand.FlashCommands.StartSession:
                                                {
                                                    // The command data is parsed as a decimal number and
                                                    // passed in the start-session message.
                                                    UInt16 sw = Convert.ToUInt16(fc.data, 10);
                                                    IQMessaging.GlobalMessaging.SendStartFlashSession(new IQNetAddress(nfu.NodeAddress), IQMessaging.GlobalMessaging.MyAddress, sw, hiqnetControlFlags);
                                                    if ((hiqnetControlFlags & FLAGS.IQMSGFLAG_REQACK) == FLAGS.IQMSGFLAG_REQACK)
                                                    {
                                                        nfu.HiQnetState = FWState.FlashStartAckWait;
                                                    }
                                                    // Resets the running checksum that later Package
                                                    // writes add to.
                                                    nfu.RunningCheckSum = 0xFFFF;
                                                    break;
                                                }
                                            case FlashCommand.FlashCommands.EndSession:
                                                {
                                                    // Sends the accumulated checksum and moves the
                                                    // device to FlashEndAckWait. Success or failure is
                                                    // reported through
                                                    // MessagingReceiveEndFlashSessionInfo.
                                                    IQMessaging.GlobalMessaging.SendEndFlashSession(new IQNetAddress(nfu.NodeAddress), IQMessaging.GlobalMessaging.MyAddress, nfu.RunningCheckSum, 0);
                                                    statusUpdate(nfu.NodeAddress, 100);
                                                    nfu.HiQnetState = FWState.FlashEndAckWait;
                                                    break;
                                                }
                                            case FlashCommand.FlashCommands.Erase:
                                                {
                                                    // The data is a comma-separated list of addresses. A
                                                    // token containing x or X is read as hex from the
                                                    // character after it, and any other token as
                                                    // decimal, so "0x8000, 4096" queues 0x8000 and 4096.
                                                    // A token that fails to parse throws, which ends the
                                                    // loop through the general catch.
                                                    string[] tokens = fc.data.Split(new char[] { ',' });
                                                    foreach (string token in tokens)
                                                    {
                                                        string tok = token.Trim();
                                                        UInt32 ui;
                                                        if (tok.IndexOfAny(new char[] { 'x', 'X' }) >= 0)
                                                        {
                                                            string hexTok = tok.Substring(tok.IndexOfAny(new char[] { 'x', 'X' }) + 1);
                                                            ui = UInt32.Parse(hexTok, System.Globalization.NumberStyles.HexNumber);
                                                        }
                                                        else
                                                        {
                                                            ui = UInt32.Parse(tok);
                                                        }
                                                        nfu.AddFlashEraseCommand(ui);
                                                    }
                                                    break;
                                                }
                                            case FlashCommand.FlashCommands.FirmwareFile:
                                                // Prepares this device's firmware file records,
                                                // which GetFirmwareFileCmd then returns on later
                                                // passes.
                                                nfu.LocateFirmwareFileCmds(fc.data);
                                                break;
                                        }
                                        if (nfu.HiQnetState == FWState.IOReady)
                                        {
                                            _notificationEvent.Set();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Blocks until an ACK arrives, a TFTP thread ends, or the loop signals itself.
                    _notificationEvent.WaitOne();
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception exc)
            {
                RenriRa.Log(0, logType.TELTANEX_LOGTYPE_ERROR, logCategory.TELTANEX_SYSTEM_ERROR, logPriority.TELTANEX_LOGPRI_CRITICAL, DateTime.Now, "ControllerThread", "Device Firmware Update Thread threw:" + exc.Message);
            }
        }
        /// <summary>
        /// Runs when a device's TFTP thread finishes. It wakes the loop first so the freed slot is
        /// recounted, then detaches itself from that device.
        /// </summary>
        private void NfuTFTPThreadEnd(UInt16 deviceAddress)
        {
            _notificationEvent.Set();
            
            lock (_nodeFirmwareUpdate)
            {
                NodeFirmwareUpdate nfu = null;
                if (_nodeFirmwareUpdate.TryGetValue(deviceAddress, out nfu))
                {
                    nfu.TFTPThreadEnd -= new TFTPThreadEndDelegate(NfuTFTPThreadEnd);
                }
            }
        }
    }
}
