/*
 * Queues per-device synchronisation requests and processes them one at a time on a 100 ms
 * repeating timer whose ticks are marshalled through NodeCollectionManager.Synchronizer. Add
 * enqueues a SyncItem keyed by device address, or upgrades an already queued item to a send
 * request, and then starts the timer. Each tick that is not blocked resolves the next item to a
 * live Node and calls Node.Synchronize with a callback; the callback picks the SyncType from a
 * fixed value, from preferences, or from a dialog. An "All" answer is remembered for its reason
 * for ten seconds by a one-shot timer, so later devices in the same burst get the same answer
 * without a prompt. A cancel sets a flag that turns the remaining ask-type items into cancels
 * until the queue is empty.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage {
    /// <summary>
    /// One queued request: the target device address, the kind of sync wanted, and the reason for
    /// it. Node stays null until GetNext finds a live node for ID and assigns it.
    /// </summary>
    public class SyncItem {

        private Node _node;
        private UInt16 _ID;
        private SyncRequestType _syncRequest;
        private SyncReasonType _syncReason;
        private FileLoadReasonSubtype _fileLoadReason;

        /// <summary>
        /// Defaults the subtype to None, which DoSyncDialog and the cancel paths treat as neither a
        /// drag-drop load nor a venue load.
        /// </summary>
        public SyncItem(UInt16 id, SyncRequestType syncRequest, SyncReasonType syncReason)
            : this(id, syncRequest, syncReason, FileLoadReasonSubtype.None) {
        }

        public SyncItem(UInt16 id, SyncRequestType syncRequest, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            ID = id;
            SyncRequest = syncRequest;
            SyncReason = syncReason;
            FileLoadReason = fileLoadReason;
        }

        /// <summary>
        /// GetNext assigns this just before SyncTimerFunc uses the item.
        /// </summary>
        public Node Node {
            get { return _node; }
            set { _node = value; }
        }

        /// <summary>
        /// Device address. Add, Contains, Remove and the indexer use it as the queue key, so Add
        /// never queues two items with the same ID.
        /// </summary>
        public UInt16 ID {
            get { return _ID; }
            set { _ID = value; }
        }

        public SyncRequestType SyncRequest {
            get { return _syncRequest; }
            set { _syncRequest = value; }
        }

        public SyncReasonType SyncReason {
            get { return _syncReason; }
            set { _syncReason = value; }
        }

        public FileLoadReasonSubtype FileLoadReason {
            get { return _fileLoadReason; }
            set { _fileLoadReason = value; }
        }

    }

    /// <summary>
    /// Holds the pending SyncItems and decides, for each one, whether to send, receive, clear busy
    /// or skip.
    /// </summary>
    public class SyncItemCollection {

        /// <summary>
        /// These values are bit flags and combine with bitwise OR, for example Conflict |
        /// RebootNeeded = 5. This class only stores the combined value and never sets a flag
        /// itself.
        /// </summary>
        public const uint DialogTypePopupNeeded_None = 0;
        public const uint DialogTypePopupNeeded_Conflict = 1;
        public const uint DialogTypePopupNeeded_UpdateNeeded = 2;
        public const uint DialogTypePopupNeeded_RebootNeeded = 4;

        /// <summary>
        /// Pending SyncItems in arrival order. Changes go through lock(_Collection), and GetNext
        /// iterates a clone so it can remove stale items in the middle of the loop.
        /// </summary>
        private ArrayList _Collection;

        /// <summary>
        /// Lock object shared by the Suspended and OtherPopupNeeded accessors.
        /// </summary>
        private String sSpecialSemaphoresLock = "SpecialSemaphoresLock";

        private NodeCollection _Nodes;

        /// <summary>
        /// Invoked with this and a null argument whenever AskDialog ends in a cancel or gets no
        /// answer.
        /// </summary>
        private OnlineDelegate ClickOnline;

        /// <summary>
        /// Set after a cancelled or unanswered AskDialog. While it is true, AskUser and
        /// Ask_SendOnly items are answered by GetSyncTypeForceCancel without a prompt. It is
        /// cleared only when a tick finds no item left.
        /// </summary>
        private bool Canceling = false;

        /// <summary>
        /// Once true, neither timer is created again, and SyncTimerFunc returns before it
        /// synchronizes anything.
        /// </summary>
        private bool _ShuttingDown = false;

        private TELTANEX.VALRIBEX.TeltaNexApp.ISyncPreferences _syncPrefs;

        /// <summary>
        /// Last answer for each reason (file load or discovered device). AskDialog reuses an "All"
        /// answer instead of showing the dialog again. It is reset to None by
        /// FileLoadOperationOccurred, NetworkStateChanged, a cancel, and the ten-second AllTimer.
        /// </summary>
        private SyncDeviceResult _syncDialogResultFileLoad = SyncDeviceResult.None;
        private SyncDeviceResult _syncDialogResultDiscoveredDevice = SyncDeviceResult.None;

        /// <summary>
        /// True while a tick is synchronizing an item. It makes SyncTimerFunc and KickSyncTimer
        /// return early and makes Suspended read as true.
        /// </summary>
        private bool _inSync = false;
        private bool _Suspended = false;

        private uint _OtherPopupNeeded = DialogTypePopupNeeded_None;  // this is 0=DialogTypePopupNeeded_None  or Conflict flag or UpdateNeeded flag or RestartNeeded flag or a combination.
        /// <summary>
        /// Copied from the item before Node.Synchronize is called with GetSyncTypeAsk_Special,
        /// because the callback signature carries no request type.
        /// </summary>
        private SyncRequestType SpecialSyncRequestType;

        public SyncItemCollection(NodeCollection nodes, OnlineDelegate clickOnline, TELTANEX.VALRIBEX.TeltaNexApp.ISyncPreferences syncPrefs) {
            _Nodes = nodes;
            _Collection = new ArrayList();
            ClickOnline = clickOnline;
            _syncPrefs = syncPrefs;
        }

        /// <summary>
        /// Any change of network state drops the remembered answers, so the next ask shows a prompt
        /// again. Going offline also discards every pending item.
        /// </summary>
        public void NetworkStateChanged(bool networkActive) {
            _syncDialogResultFileLoad = SyncDeviceResult.None;
            _syncDialogResultDiscoveredDevice = SyncDeviceResult.None;
            if (!networkActive) _Collection.Clear();
        }

        /// <summary>
        /// Forgets the remembered answers for both reasons. AllTimerFunc calls this when the ten
        /// seconds run out.
        /// </summary>
        public void FileLoadOperationOccurred() {
            _syncDialogResultFileLoad = SyncDeviceResult.None;
            _syncDialogResultDiscoveredDevice = SyncDeviceResult.None;
        }

        /// <summary>
        /// The flag is set first so that KickAllTimer and KickSyncTimer cannot create new timers
        /// while the old ones are being disposed.
        /// </summary>
        public void Shutdown() {
            _ShuttingDown = true;
            KillAllTimer();
            KillSyncTimer();
        }

        /// <summary>
        /// Turns the preferences for one reason into a SyncDeviceResult. If AlwaysAsk is set, it
        /// shows a modal dialog and returns the dialog's answer. Otherwise ReceiveSettings maps to
        /// ReceiveAll, and SendSettings maps to SendAll or SendAllWithPresets. A dialog exception,
        /// or preferences with neither receive nor send set, is logged and gives None, which
        /// AskDialog treats as a cancel.
        /// </summary>
        private SyncDeviceResult DoSyncDialog(UInt16 ID, String Name, bool Receive, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {

            if (syncReason == SyncReasonType.DeviceDiscoveredReason) {

                // The kiosk check comes before the preference check, so kiosk mode never shows a
                // prompt.
                if (TeltaNexApplication.RunningStandaloneKioskMode) {
                    //always ReceiveAll
                    return SyncDeviceResult.ReceiveAll;
                }

                if (_syncPrefs.DiscoveredDevice.AlwaysAsk) {
                    try {
                        SyncDiscoveredDevice f = new SyncDiscoveredDevice(_syncPrefs, ID, Name);
                        f.ShowDialog(new WindowWrapper());
                        return f.Result;
                    }
                    catch (Exception x) {
                        RenriRa.Log(0, logType.WARNING, logCategory.STORAGE_DIALOG, logPriority.LOW, DateTime.Now, "SyncDialog", x.ToString());
                    }
                    return SyncDeviceResult.None;
                }
                else {
                    // ReceiveSettings is checked first, so if both receive and send are set,
                    // receive wins.
                    if (_syncPrefs.DiscoveredDevice.ReceiveSettings) {
                        return SyncDeviceResult.ReceiveAll;
                    }
                    if (_syncPrefs.DiscoveredDevice.SendSettings) {
                        if (_syncPrefs.DiscoveredDevice.IncludePresets == false) {
                            return SyncDeviceResult.SendAll;
                        }
                        return SyncDeviceResult.SendAllWithPresets;
                    }
                    RenriRa.Log(0, logType.WARNING, logCategory.STORAGE_DIALOG, logPriority.DEBUGING, DateTime.Now, "Logic error: DiscoveredDevice", _syncPrefs.ToString());
                    return SyncDeviceResult.None;
                }

            }
            else {

                if (TeltaNexApplication.RunningStandaloneKioskMode) {
                    //always ReceiveAll
                    return SyncDeviceResult.ReceiveAll;
                }

                // A drag-drop load receives for this device only and never prompts, even when
                // AlwaysAsk is set. ReceiveOne is not remembered as an "All" answer, so the next
                // item is decided again.
                if (fileLoadReason == FileLoadReasonSubtype.DragDropReason) {
                    return SyncDeviceResult.ReceiveOne;
                }

                if (_syncPrefs.FileLoad.AlwaysAsk) {
                    try {
                        SyncFileLoad f = new SyncFileLoad(_syncPrefs, fileLoadReason);
                        f.ShowDialog(new WindowWrapper());
                        return f.Result;
                    }
                    catch (Exception x) {
                        RenriRa.Log(0, logType.WARNING, logCategory.STORAGE_DIALOG, logPriority.LOW, DateTime.Now, "SyncDialog", x.ToString());
                    }
                    return SyncDeviceResult.None;
                }
                else {
                    if (_syncPrefs.FileLoad.ReceiveSettings) {
                        return SyncDeviceResult.ReceiveAll;
                    }
                    if (_syncPrefs.FileLoad.SendSettings) {
                        if (_syncPrefs.FileLoad.IncludePresets == false) {
                            return SyncDeviceResult.SendAll;
                        }
                        return SyncDeviceResult.SendAllWithPresets;
                    }
                    RenriRa.Log(0, logType.WARNING, logCategory.STORAGE_DIALOG, logPriority.DEBUGING, DateTime.Now, "Logic error: FileLoad", _syncPrefs.ToString());
                    return SyncDeviceResult.None;
                }
            }
        }

        /// <summary>
        /// The getter also returns true while a tick is in the middle of a sync, so callers see
        /// busy in both cases. Clearing the flag restarts the timer, so items queued during the
        /// suspension get processed.
        /// </summary>
        public bool Suspended {
            set {
                lock (sSpecialSemaphoresLock) {
                    _Suspended = value;
                    if (!_Suspended) KickSyncTimer();
                }
            }

            get {
                bool result = false;
                lock (sSpecialSemaphoresLock) {
                    result = _Suspended || _inSync;
                }
                return result;
            }
        }

        /// <summary>
        /// Holds the combined DialogTypePopupNeeded_ flags under the shared lock. The value is set
        /// and read as a whole, so callers must combine or clear flags themselves.
        /// </summary>
        public uint OtherPopupNeeded {
            get {
                uint result = 0;
                lock (sSpecialSemaphoresLock) {
                    result = _OtherPopupNeeded;
                }
                return result;
            }
            set {
                lock (sSpecialSemaphoresLock) {
                    _OtherPopupNeeded = value;
                }
            }
        }

        /// <summary>
        /// The GetSyncType methods have the callback shape that Node.Synchronize takes. The Force
        /// ones ignore their arguments and return a fixed SyncType.
        /// </summary>
        private SyncType GetSyncTypeForceSendWithPresets(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            return SyncType.SendWithPresets;
        }

        private SyncType GetSyncTypeForceSend(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            return SyncType.Send;
        }

        private SyncType GetSyncTypeForceReceive(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            return SyncType.Receive;
        }

        /// <summary>
        /// Cancelling a venue file load still has to release the busy state, so it returns
        /// ClearBusy; any other cancel returns None.
        /// </summary>
        private SyncType GetSyncTypeForceCancel(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            if (syncReason == SyncReasonType.FileLoadReason && fileLoadReason == FileLoadReasonSubtype.VenueFileLoadReason) {
                //Cancel file load and clear busy
                return SyncType.ClearBusy;
            }
            //Cancel sync
            return SyncType.None;
        }

        private SyncType GetSyncTypeClearBusy(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            return SyncType.ClearBusy;
        }

        /// <summary>
        /// Serves the Ask_NoAll requests. It decodes SpecialSyncRequestType into the single-device
        /// options the dialog offers and maps the answer to a SyncType. For example,
        /// Ask_NoAll_NoPresets_Cancel_Send_Receive enables send-one and receive-one, hides presets
        /// and keeps cancel. Unlike AskDialog, it does not remember the answer, set Canceling or
        /// call ClickOnline.
        /// </summary>
        private SyncType GetSyncTypeAsk_Special(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {


            bool adjustMenu_Presets = false;
            bool adjustMenu_SendOne = false;
            bool adjustMenu_ReceiveOne = false;
            bool adjustMenu_Cancel = true;

            // Request types not listed here keep the defaults, so only cancel is enabled.
            switch (SpecialSyncRequestType) {
                case SyncRequestType.Ask_NoAll_Cancel_Send:
                    adjustMenu_SendOne = true;
                    adjustMenu_Presets = true;
                    break;
                case SyncRequestType.Ask_NoAll_Cancel_Receive:
                    adjustMenu_ReceiveOne = true;
                    break;
                case SyncRequestType.Ask_NoAll_Cancel_Send_Receive:
                    adjustMenu_SendOne = true;
                    adjustMenu_Presets = true;
                    adjustMenu_ReceiveOne = true;
                    break;
                case SyncRequestType.Ask_NoAll_NoPresets_Cancel_Send:
                    adjustMenu_SendOne = true;
                    adjustMenu_Presets = false;
                    break;
                case SyncRequestType.Ask_NoAll_NoPresets_Cancel_Send_Receive:
                    adjustMenu_SendOne = true;
                    adjustMenu_Presets = false;
                    adjustMenu_ReceiveOne = true;
                    break;
                case SyncRequestType.Ask_NoAll_NoCancel_Send:
                    adjustMenu_SendOne = true;
                    adjustMenu_Presets = true;
                    adjustMenu_Cancel = false;
                    break;
                case SyncRequestType.Ask_NoAll_NoCancel_Receive:
                    adjustMenu_ReceiveOne = true;
                    adjustMenu_Cancel = false;
                    break;
                case SyncRequestType.Ask_NoAll_NoPresets_NoCancel_Send:
                    adjustMenu_SendOne = true;
                    adjustMenu_Presets = false;
                    adjustMenu_Cancel = false;
                    break;
                case SyncRequestType.Ask_NoAll_NoPresets_NoCancel_Send_Receive:
                    adjustMenu_SendOne = true;
                    adjustMenu_Presets = false;
                    adjustMenu_ReceiveOne = true;
                    adjustMenu_Cancel = false;
                    break;
            }

            SyncDeviceResult result = SyncDeviceResult.None;
            // File loads always show the dialog here. A discovered device shows it only when
            // AlwaysAsk is set; otherwise the preferences give a single-device result.
            if (syncReason != SyncReasonType.DeviceDiscoveredReason || _syncPrefs.DiscoveredDevice.AlwaysAsk) {
                try {
                    SyncDiscoveredDevice f = new SyncDiscoveredDevice(_syncPrefs, requester.Address, requester.Name, adjustMenu_Cancel, false, adjustMenu_SendOne, adjustMenu_ReceiveOne, adjustMenu_Presets, "Cancel");
                    f.ShowDialog(new WindowWrapper());
                    result = f.Result;
                }

                catch (Exception x) {
                    RenriRa.Log(0, logType.WARNING, logCategory.STORAGE_DIALOG, logPriority.LOW, DateTime.Now, "SyncDialog", x.ToString());
                }
            }
            else {
                if (_syncPrefs.DiscoveredDevice.ReceiveSettings) {
                    result = SyncDeviceResult.ReceiveOne;
                }
                else if (_syncPrefs.DiscoveredDevice.SendSettings) {
                    result = (_syncPrefs.DiscoveredDevice.IncludePresets == false ? SyncDeviceResult.SendOne : SyncDeviceResult.SendOneWithPresets);
                }
                else {
                    RenriRa.Log(0, logType.WARNING, logCategory.STORAGE_DIALOG, logPriority.DEBUGING, DateTime.Now, "Logic error: DiscoveredDevice", _syncPrefs.ToString());
                    result = SyncDeviceResult.None;
                }
            }

            // Cancel, None and any "All" value all map to None, so this item is not synchronized.
            switch (result) {
                case SyncDeviceResult.ReceiveOne:
                    return SyncType.Receive;
                case SyncDeviceResult.SendOne:
                    return SyncType.Send;
                case SyncDeviceResult.SendOneWithPresets:
                    return SyncType.SendWithPresets;
                case SyncDeviceResult.Cancel:
                case SyncDeviceResult.None:
                default:
                    return SyncType.None;
            }
        }

        private SyncType GetSyncTypeAsk(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            return AskDialog(requester, true, syncReason, fileLoadReason);
        }

        private SyncType GetSyncTypeAskSendOnly(Node requester, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {
            return AskDialog(requester, false, syncReason, fileLoadReason);
        }

        /// <summary>
        /// Used by AskUser, which passes bReceive true, and by Ask_SendOnly, which passes false. An
        /// "All" answer restarts the ten-second AllTimer, so each further device answered the same
        /// way within that window extends it.
        /// </summary>
        private SyncType AskDialog(Node requester, bool bReceive, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason) {

            SyncDeviceResult result = (syncReason == SyncReasonType.DeviceDiscoveredReason ? _syncDialogResultDiscoveredDevice : _syncDialogResultFileLoad);
            // Only ReceiveAll, SendAll and SendAllWithPresets skip the dialog. For example, if the
            // first device was answered with SendAll, a second device within ten seconds gets Send
            // with no prompt, and AllTimer restarts.
            switch (result) {
                case SyncDeviceResult.None:
                case SyncDeviceResult.SendOne:
                case SyncDeviceResult.SendOneWithPresets:
                case SyncDeviceResult.ReceiveOne:
                    result = DoSyncDialog(requester.Address, requester.Name, bReceive, syncReason, fileLoadReason);
                    break;
                default:
                    break;
            }

            SyncType st;
            switch (result) {
                case SyncDeviceResult.ReceiveAll:
                    KickAllTimer();
                    st = SyncType.Receive;
                    break;
                case SyncDeviceResult.ReceiveOne:
                    st = SyncType.Receive;
                    break;
                case SyncDeviceResult.SendAll:
                    KickAllTimer();
                    st = SyncType.Send;
                    break;
                case SyncDeviceResult.SendOne:
                    st = SyncType.Send;
                    break;
                case SyncDeviceResult.SendOneWithPresets:
                    st = SyncType.SendWithPresets;
                    break;
                case SyncDeviceResult.SendAllWithPresets:
                    KickAllTimer();
                    st = SyncType.SendWithPresets;
                    break;
                case SyncDeviceResult.Cancel:
                case SyncDeviceResult.None:
                default:
                    {
                        ClickOnline.Invoke(this, null);
                        // From here on, SyncTimerFunc force-cancels the remaining AskUser and
                        // Ask_SendOnly items instead of prompting for each one.
                        Canceling = true;
                        if (syncReason == SyncReasonType.FileLoadReason && fileLoadReason == FileLoadReasonSubtype.VenueFileLoadReason) {
                            //Cancel and clear busy
                            st = SyncType.ClearBusy;
                        }
                        else {
                            //Cancel
                            st = SyncType.None;
                        }
                        _syncDialogResultFileLoad = SyncDeviceResult.None;
                        _syncDialogResultDiscoveredDevice = SyncDeviceResult.None;
                        result = SyncDeviceResult.None;
                    }
                    break;
            }
            // Stores the answer under the reason it came from. After a cancel this stores None, so
            // a later item prompts again.
            if (syncReason == SyncReasonType.DeviceDiscoveredReason) {
                _syncDialogResultDiscoveredDevice = result;
            }
            else {
                _syncDialogResultFileLoad = result;
            }
            return st;
        }

        /// <summary>
        /// SyncTimerFunc reads this after removing an item to decide whether to restart the timer.
        /// </summary>
        private int Count {
            get { return _Collection.Count; }
        }

        private System.Timers.Timer AllTimer;
        /// <summary>
        /// Fires once, ten seconds after the last "All" answer. It disposes its own timer and
        /// forgets the remembered answers, so later devices are asked again. AllTimer has no
        /// SynchronizingObject, so Elapsed is raised on a thread-pool thread.
        /// </summary>
        private void AllTimerFunc(object Sender, /* System.Object, as ElapsedEventHandler has it */ System.Timers.ElapsedEventArgs e) {
            KillAllTimer();
            FileLoadOperationOccurred();
        }

        /// <summary>
        /// Does nothing when no timer exists. Setting the field to null tells KickAllTimer that no
        /// timer is running.
        /// </summary>
        private void KillAllTimer() {
            if (AllTimer != null) {
                AllTimer.Stop();
                AllTimer.Close();
                AllTimer.Dispose();
                AllTimer = null;
            }
        }

        /// <summary>
        /// Replaces any running AllTimer, so the ten seconds always count from the latest "All"
        /// answer.
        /// </summary>
        private void KickAllTimer() {
            if (_ShuttingDown) return;
            KillAllTimer();
            // 10000 ms with AutoReset false gives one elapse, ten seconds later.
            AllTimer = new System.Timers.Timer(10000);
            AllTimer.Elapsed += new System.Timers.ElapsedEventHandler(AllTimerFunc);
            AllTimer.AutoReset = false;
            AllTimer.Enabled = true;
        }

        private System.Timers.Timer SyncTimer;
        /// <summary>
        /// Handles at most one item per tick. While a sync is running, the queue is suspended or a
        /// modal dialog is open, it returns at once, and the repeating timer retries 100 ms later.
        /// Otherwise it picks a callback by request type and calls Node.Synchronize. The finally
        /// block removes the item whether the sync succeeded, threw or stopped for shutdown, and
        /// restarts the timer if items remain.
        /// </summary>
        private void SyncTimerFunc(object Sender, /* System.Object, as ElapsedEventHandler has it */ System.Timers.ElapsedEventArgs e) {
            if (_inSync || _Suspended) {
                return;
            }
            NodeCollectionManager ncm = NodeCollectionManager.Instance;
            if (ncm != null && ncm.IsModalDialogUp) {
                return;
            }
            lock (this) {
                SyncItem si = null;
                try {
                    si = GetNext();
                    if (si != null) {
                        _inSync = true;
                        // A return inside the try still runs the finally block, so the item is
                        // removed and _inSync is reset.
                        if (_ShuttingDown) return;
                        switch (si.SyncRequest) {
                            case SyncRequestType.AskUser: {
                                if (Canceling) {
                                    si.Node.Synchronize(GetSyncTypeForceCancel, si.SyncReason, si.FileLoadReason);
                                }
                                else {
                                    si.Node.Synchronize(GetSyncTypeAsk, si.SyncReason, si.FileLoadReason);
                                }
                            }
                                break;
                            case SyncRequestType.Ask_SendOnly: {
                                if (Canceling) {
                                    si.Node.Synchronize(GetSyncTypeForceCancel, si.SyncReason, si.FileLoadReason);
                                }
                                else {
                                    si.Node.Synchronize(GetSyncTypeAskSendOnly, si.SyncReason, si.FileLoadReason);
                                }
                            }
                                break;
                            case SyncRequestType.ForceReceive:
                                si.Node.Synchronize(GetSyncTypeForceReceive, si.SyncReason, si.FileLoadReason);
                                break;
                            case SyncRequestType.ForceSend:
                                si.Node.Synchronize(GetSyncTypeForceSend, si.SyncReason, si.FileLoadReason);
                                break;
                            case SyncRequestType.ForceSendWithPresets:
                                si.Node.Synchronize(GetSyncTypeForceSendWithPresets, si.SyncReason, si.FileLoadReason);
                                break;
                            case SyncRequestType.ClearBusy:
                                si.Node.Synchronize(GetSyncTypeClearBusy, si.SyncReason, si.FileLoadReason);
                                break;
                            case SyncRequestType.Ask_NoAll_Cancel_Send:
                            case SyncRequestType.Ask_NoAll_Cancel_Receive:
                            case SyncRequestType.Ask_NoAll_NoPresets_Cancel_Send:
                            case SyncRequestType.Ask_NoAll_NoPresets_Cancel_Send_Receive:
                            case SyncRequestType.Ask_NoAll_NoCancel_Send:
                            case SyncRequestType.Ask_NoAll_NoCancel_Receive:
                            case SyncRequestType.Ask_NoAll_NoPresets_NoCancel_Send:
                            case SyncRequestType.Ask_NoAll_NoPresets_NoCancel_Send_Receive:
                            case SyncRequestType.Ask_NoAll_Cancel_Send_Receive:
                                SpecialSyncRequestType = si.SyncRequest;
                                si.Node.Synchronize(GetSyncTypeAsk_Special, si.SyncReason, si.FileLoadReason);
                                break;

                            default: break;
                        }
                    }
                    else {
                        // The queue is drained, so a cancel affects only the items queued with it.
                        Canceling = false;
                        KillSyncTimer();
                    }
                }
                catch (Exception x) {
                    RenriRa.Log(x);
                }
                finally {
                    Remove(si);
                    _inSync = false;
                    // KickSyncTimer returns at once while the repeating timer still exists. It
                    // recreates the timer only if the timer was killed above while items remain,
                    // for example when GetNext returned null because
                    // NodeCollectionManager.Instance was null.
                    if (Count > 0) KickSyncTimer();
                }
            }
        }

        private void KillSyncTimer() {
            if (SyncTimer != null) {
                SyncTimer.Stop();
                SyncTimer.Close();
                SyncTimer.Dispose();
                SyncTimer = null;
            }
        }
        /// <summary>
        /// Starts the 100 ms repeating timer only if none exists and no tick is in progress.
        /// Setting SynchronizingObject makes Elapsed run on the thread of
        /// NodeCollectionManager.Synchronizer.
        /// </summary>
        private void KickSyncTimer() {
            if (_inSync) {
                //No need to kick if already in sync process
                return;
            }

            if (SyncTimer != null) {
                return;
            }

            if (_ShuttingDown) return;
            SyncTimer = new System.Timers.Timer(100);
            SyncTimer.SynchronizingObject = NodeCollectionManager.Synchronizer;
            SyncTimer.Elapsed += new System.Timers.ElapsedEventHandler(SyncTimerFunc);
            SyncTimer.AutoReset = true;
            SyncTimer.Enabled = true;
        }

        /// <summary>
        /// Returns the earliest queued item whose ID maps to a node and attaches that node to it.
        /// Items whose address has no node are removed along the way. If the manager is missing, it
        /// returns null and leaves the queue unchanged.
        /// </summary>
        private SyncItem GetNext() {
            NodeCollectionManager ncm = NodeCollectionManager.Instance;
            if (ncm == null) {
                return null;
            }

            ArrayList cl;
            lock (_Collection) {
                cl = (ArrayList)_Collection.Clone();
            }
            foreach (SyncItem si in cl) {
                Node n = ncm.GetNodeByAddress(si.ID);
                if (n != null) {
                    si.Node = n;
                    return si;
                }
                else Remove(si);
            }

            return null;
        }

        /// <summary>
        /// A linear scan with no lock of its own; Add calls it inside lock(_Collection).
        /// </summary>
        private bool Contains(UInt16 ID) {
            foreach (SyncItem si in _Collection) {
                if (si.ID == ID) return true;
            }
            return false;
        }

        private void Remove(SyncItem si) {
            lock (_Collection) {
                _Collection.Remove(si);
            }
        }

        /// <summary>
        /// Removes the first item with this ID and returns before the enumeration continues over
        /// the changed list. The result is true if an item was found.
        /// </summary>
        public bool Remove(UInt16 ID) {
            lock (_Collection) {
                foreach (SyncItem si in _Collection) {
                    if (si.ID == ID) {
                        _Collection.Remove(si);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first item with this ID, or null. A UInt16 argument widens to uint.
        /// </summary>
        private SyncItem this[uint ID] {
            get {
                foreach (SyncItem si in _Collection) {
                    if (si.ID == ID) return si;
                }
                return null;
            }
        }

        private void _Add(SyncItem si) {
            _Collection.Add(si);
        }

        /// <summary>
        /// A new ID is appended. For an ID already queued, the existing item keeps its place and
        /// only its request is replaced, and only when the new request is ForceSend or
        /// Ask_NoAll_NoCancel_Send; its reason and subtype stay the same. Any other duplicate is
        /// dropped. For example, AskUser is queued for 12 and then ForceSend arrives for 12,
        /// leaving one ForceSend item for 12. The timer is kicked in every case.
        /// </summary>
        public void Add(SyncItem syncItem) {
            lock (_Collection) {
                if (!Contains(syncItem.ID)) {
                    _Add(syncItem);
                }
                else if (syncItem.SyncRequest == SyncRequestType.ForceSend || syncItem.SyncRequest == SyncRequestType.Ask_NoAll_NoCancel_Send /*Request send in Kiosk*/) {
                    if (this[syncItem.ID].SyncRequest != syncItem.SyncRequest) {
                        this[syncItem.ID].SyncRequest = syncItem.SyncRequest;
                    }
                }
            }
            KickSyncTimer();
        }

        private ArrayList Collection {
            get { return _Collection; }
        }

    }
}
