/*
 * Runs the firmware update for one node. TFTPThread looks up the node's IP address, sends each
 * bundle file to it over TFTP, and reports progress, completion or abort through the three
 * delegates passed to the constructor. TFTP callbacks raised during a transfer turn bytes sent
 * into percentages and mark finished files in fields that the thread's loop polls every 100 ms.
 * The class also keeps per-node state for a flash-command exchange: a queue of erase addresses, a
 * cursor over one bundle file's parsed commands, a relocation value, a running CRC and progress
 * counters, all set and read by callers. AbortUpdating clears runThreads, which every loop in the
 * thread checks, and the thread's finally block raises TFTPThreadEnd.
 */
using System;
using System.Threading;
using System.Collections;
using System.IO;
using TELTANEX.VALRIBEX.Networking;
using static TELTANEX.VALRIBEX.Networking.Router;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using nsoftware.IPWorks;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Each Node to update the firmware for has its own instance of the class.
    /// </summary>
	public class NodeFirmwareUpdate
	{
		// used for commands that need their acks to stop send throttling
        private int checkReqAckCount = 0;
        /// <summary>
        /// Each of these delegates is called with this node's address: statusUpdate with a
        /// percentage, abortUpdate with a reason text, and completeUpdate once every file in the
        /// bundle has been sent.
        /// </summary>
        private TELTANEX.VALRIBEX.FirmwareUpdate.UpdateDeviceStatusDelegate statusUpdate;
        private TELTANEX.VALRIBEX.FirmwareUpdate.AbortUpdateProcessDelegate abortUpdate;
        private TELTANEX.VALRIBEX.FirmwareUpdate.DeviceUpdateCompletedDelegate completeUpdate;
        /// <summary>
        /// Supplies filesToSend, fileNames, parsedFiles, useReqAck and throttleReqAckNum to the
        /// methods below.
        /// </summary>
        public TELTANEX.VALRIBEX.FirmwareUpdate.BundleInfo bundle;
        /// <summary>
        /// Counts files whose TFTP transfer has ended. TFTPThread compares it with
        /// filesToSend.Count to decide that the update is complete.
        /// </summary>
        private int filesSent = 0;
		/// <summary>
		/// Byte length of the file being sent, read just before PutFile, and used as the divisor in
		/// m_Tftp_Progress.
		/// </summary>
		private long nTotalBytesThisFile = 0;
        /// <summary>
        /// Set by OnEndPutFile and cleared by the polling loop in TFTPThread before it sends the
        /// next file.
        /// </summary>
        private bool sendNextFile = false;
        /// <summary>
        /// Cleared by AbortUpdating or by a failed send. Every loop in TFTPThread stops once it is
        /// false, and progress is no longer reported.
        /// </summary>
        private bool runThreads;
        /// <summary>
        /// Nothing here starts t. AbortUpdating aborts it if it is still alive.
        /// </summary>
        public ThreadStart ts;
        public Thread t;


		//flash commands
		private int _largestCommandIndex = 0; //from 0 to size of ArrayList - 1
		/// <summary>
		/// Holds -1 until a caller sets a command index.
		/// </summary>
		private int _currentCommandIndex = -1;

		private int _firmwareFileCmdIndex = -1;
		

		//hiQnet commands
        private FWController.FWState _hiQnetState;
        /// <summary>
        /// FIFO of flash erase addresses, filled by AddFlashEraseCommand and drained from the front
        /// by GetFlashEraseCommand.
        /// </summary>
        private ArrayList flashEraseCommands = new ArrayList();
        /// <summary>
        /// Set by LocateFirmwareFileCmds and walked by GetFirmwareFileCmd. Its count is the
        /// denominator of CurrentProgressPercent.
        /// </summary>
        private ArrayList _firmwareFileCmds;
        private uint _reloc = 0;

        //monitor progress of firmware download to device
        private int _currentProgress = 0;

        /// <summary>
        /// The compare-exchange loop reads df, builds the combined delegate, and stores it only if
        /// df has not changed in the meantime, retrying otherwise. Concurrent subscribers are
        /// therefore not lost.
        /// </summary>
        public event TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate TFTPThreadEnd
        {
            add
            {
                TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate da;
                TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate db = df;
                do
                {
                    da = db;
                    TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate ds = (TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate)Delegate.Combine(da, value);
                    db = System.Threading.Interlocked.CompareExchange<TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate>(ref df, ds, da);
                }
                while ((object)db != (object)da);
            }
            remove
            {
                TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate da;
                TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate db = df;
                do
                {
                    da = db;
                    TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate ds = (TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate)Delegate.Remove(da, value);
                    db = System.Threading.Interlocked.CompareExchange<TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate>(ref df, ds, da);
                }
                while ((object)db != (object)da);
            }
        }

        /// <summary>
        /// Backing field of TFTPThreadEnd. It is invoked directly in TFTPThread's finally block.
        /// </summary>
        private TELTANEX.VALRIBEX.FirmwareUpdate.TFTPThreadEndDelegate df;

		/// <summary>
		/// Only stores its arguments and sets runThreads to true. No thread is created or started
		/// here.
		/// </summary>
		public NodeFirmwareUpdate(ushort nodeAddress, TELTANEX.VALRIBEX.FirmwareUpdate.UpdateDeviceStatusDelegate statusUpdate, TELTANEX.VALRIBEX.FirmwareUpdate.AbortUpdateProcessDelegate abortUpdate, TELTANEX.VALRIBEX.FirmwareUpdate.DeviceUpdateCompletedDelegate completeUpdate, TELTANEX.VALRIBEX.FirmwareUpdate.BundleInfo bundle)
		{
            this.abortUpdate = abortUpdate;
            this.statusUpdate = statusUpdate;
            this.completeUpdate = completeUpdate;
            _nodeAddress = nodeAddress;
            this.bundle = bundle;
            this.runThreads = true;
		}

        /// <summary>
        /// Verify the CRC-16byte stream. Note when checking CRC, pass the CRC as the
        /// final two bytes of the stream and verify that the running CRC is 0.
        /// use first parameter 0xFFFF
        /// </summary>
        /// <params name="usCRC">initialize to 0xFFFF</params>
        /// <params name="data">data to check</params>
        /// <returns>crc</returns>
        public static ushort CalcCRC16(ushort usCRC, byte[] data)
        {
            ushort[]  CRC16_Tbl = new ushort[] { 
                0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401, 
                0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400 };
            ushort usTmp = 0;

            foreach(byte b in data)
            {
                // Each byte is folded in one nibble at a time, low nibble first. The low four bits
                // of the running CRC pick a table entry, the CRC is shifted right four bits, then
                // that entry and the entry picked by the data nibble are XORed in.
                usTmp = CRC16_Tbl[(usCRC) & 0xF];
                usCRC = (ushort)((usCRC >> 4) & 0x0FFF);
                usCRC = (ushort)(usCRC ^ usTmp ^ CRC16_Tbl[b & 0xF]);
                usTmp = CRC16_Tbl[(usCRC) & 0xF];
                usCRC = (ushort)((usCRC >> 4) & 0x0FFF);
                usCRC = (ushort)(usCRC ^ usTmp ^ CRC16_Tbl[(b >> 4) & 0xF]);
            }

            // For empty data the loop does not run, so the starting value is returned unchanged.
            return usCRC;
        }

        /// <summary>
        /// used only for groups of commands
        /// </summary>
        /// <params name="flags"></params>
        public void SetAckForThrottling(ref ushort flags)
        {
            // The counter grows on every call, even while useReqAck is set, so the modulo below
            // counts all group commands. For example, with throttleReqAckNum 4, only calls 4, 8,
            // 12 and so on request an ack.
            this.checkReqAckCount++;
            if (bundle.useReqAck)
            {
                flags |= FLAGS.IQMSGFLAG_REQACK;
            }
            else
            {
                if ((checkReqAckCount % bundle.throttleReqAckNum) == 0)
                {
                    flags |= FLAGS.IQMSGFLAG_REQACK;
                }
                else
                {
                    // Clears the flag explicitly, so a REQACK bit already set in the caller's
                    // flags does not survive on unthrottled commands.
                    flags &= (ushort)~FLAGS.IQMSGFLAG_REQACK;
                }
            }
        }

        public void TFTPThread()
        {
            nsoftware.IPWorks.Tftp m_Tftp = null;
            try
            {
                bool InRemoteVDL = false;
                byte[] InDetails = new byte[16];
                TCPIPNetworkInfo InfoNet = new TCPIPNetworkInfo();
                // Fills InfoNet for this node. Only its IPAddr is used, as the TFTP server.
                GlobalNetwork.GetNetworkInfo(this.NodeAddress, ref InDetails, ref InRemoteVDL, ref InfoNet);
                // initialize TFTP
                try
                {
                    m_Tftp = new nsoftware.IPWorks.Tftp();
                    m_Tftp.TFTPServer = InfoNet.IPAddr.ToString();
                    // A lost packet is retried up to 10 times, each after a 6 second timeout.
                    m_Tftp.MaxRetransmits = 10;
                    m_Tftp.RetransmitTimeout = 6; //seconds
                    // Handlers are attached before any PutFile, so progress, errors and end of
                    // transfer are all reported.
                    m_Tftp.OnTransfer += new nsoftware.IPWorks.Tftp.OnTransferHandler(this.m_Tftp_OnTransfer);
                    m_Tftp.OnError += new nsoftware.IPWorks.Tftp.OnErrorHandler(this.m_Tftp_OnError);
                    m_Tftp.OnEndTransfer += new nsoftware.IPWorks.Tftp.OnEndTransferHandler(this.m_Tftp_OnEndTransfer);
                }
                catch (System.Exception exTFTP)
                {
                    RenriRa.Log(this.NodeAddress, logType.ERROR, logCategory.NETWORKING, logPriority.NORMAL
                        , System.DateTime.Now, "Firmware Update", "Cannot initialize TFTP.\r\n" + exTFTP.ToString());
                    // Returns after aborting, but the finally block still runs. m_Tftp is then
                    // null, so only the TFTPThreadEnd notification happens.
                    this.abortUpdate(this.NodeAddress, "Cannot initialize TFTP.");
                    return;
                }

                this.filesSent = 0;
                this.sendNextFile = false; //necessary since we may have to abort the first.


                // Files are sent in filesToSend order. sendFile clears runThreads when a file is
                // missing or PutFile throws, and that ends the thread here.
                for (int i = 0; i < bundle.filesToSend.Count; i++)
                {
                    sendFile(m_Tftp, i);
                    if (!this.runThreads)
                        return;
                }

                //now we will sit in a loop just reporting progress, sending new files and waiting for 
                //all files sent and received.
                this.filesSent = bundle.filesToSend.Count;
                //continue to run threads until we receive a Bye or the Update routine sets it.
                while (this.runThreads)
                {
                    if (filesSent == bundle.filesToSend.Count)
                    {
                        this.statusUpdate(this.NodeAddress, 100);
                        this.completeUpdate(this.NodeAddress);
                        return;
                    }
                    else if (this.sendNextFile)
                    {
                        this.sendNextFile = false;
                        sendFile(m_Tftp, this.filesSent);
                    }
                    // Polling interval between checks of runThreads, filesSent and sendNextFile.
                    Thread.Sleep(100);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (System.Exception)
            {
                // Other exceptions are only logged, with address 0. A ThreadAbortException from
                // AbortUpdating, or an interrupt, is swallowed without logging.
                RenriRa.Log(0, logType.ERROR, logCategory.NETWORKING, logPriority.NORMAL
                    , System.DateTime.Now, "Firmware Update", "Firmware Update was canceled or failed");
            }
            finally
            {
                if (m_Tftp != null)
                {
                    // Removing a fresh delegate instance works because delegate equality compares
                    // target and method.
                    m_Tftp.OnTransfer -= new nsoftware.IPWorks.Tftp.OnTransferHandler(this.m_Tftp_OnTransfer);
                    m_Tftp.OnError -= new nsoftware.IPWorks.Tftp.OnErrorHandler(this.m_Tftp_OnError);
                    m_Tftp.OnEndTransfer -= new nsoftware.IPWorks.Tftp.OnEndTransferHandler(this.m_Tftp_OnEndTransfer);
                    m_Tftp = null;
                }

                // if anyone cares to catch, then tell them we're gone....
                if (this.df != null)
                {                    
                    // ThreadEnding is set before df is invoked, so listeners that read it see
                    // true. It is set only when someone has subscribed.
                    _threadEnding = true;
                    this.df(this.NodeAddress);
                }
            }
        }

        /// <summary>
        /// Adds a flash erase address to the queue.
        /// </summary>
        /// <params name="addr"></params>
        public void AddFlashEraseCommand(uint addr)
        {
            flashEraseCommands.Add(addr);
        }

        /// <summary>
        /// Returns the oldest queued address. On an empty queue it returns false and sets addr to
        /// uint.MaxValue.
        /// </summary>
        public bool GetFlashEraseCommand(out uint addr)
        {
            if (flashEraseCommands.Count > 0)
            {
                addr = (uint)flashEraseCommands[0];
                flashEraseCommands.RemoveAt(0);
                return true;
            }
            else
            {
                addr = uint.MaxValue;
                return false;
            }
        }

        /// <summary>
        /// When a TCURRENT response is received, then this should be called and return the next 
        /// flash memory command.
        /// If the commands are over, then return null.
        /// </summary>
        /// <returns></returns>
        public TELTANEX.VALRIBEX.FirmwareUpdate.HQFlashCommand GetFirmwareFileCmd()
        {
            if ((_firmwareFileCmds != null) && (this.FirmwareFileCmdIndex < this.FirmwareFileCmds.Count))
            {
                // The post-increment returns the command at the current index and then advances
                // the cursor.
                return (TELTANEX.VALRIBEX.FirmwareUpdate.HQFlashCommand)this.FirmwareFileCmds[this.FirmwareFileCmdIndex++];
            }

            //done with flash data commands.
            this.FirmwareFileCmds = null;
            this.FirmwareFileCmdIndex = -1;
            //reset monitor progress of firmware download to device
            _currentProgress = 0;
            this.Reloc = 0;
            return null;
        }

        public void LocateFirmwareFileCmds(string fileName)
        {
            foreach (string fName in bundle.fileNames)
            {
                // A bundle name matches when its text after the '$' and one further character
                // equals fileName, ignoring case. For example, "A$Xfw.bin" matches "FW.BIN".
                int iFound = fName.IndexOf('$');
                string trimmedName = fName.Substring(iFound + 2);
                if (trimmedName.ToUpper() == fileName.ToUpper())
                {
                    // parsedFiles is keyed by the full bundle name, not the trimmed one. The first
                    // match wins; with no match, the current list, index and Reloc are left as
                    // they were.
                    this.FirmwareFileCmds = (ArrayList)bundle.parsedFiles[fName];
                    FirmwareFileCmdIndex = 0;
                    this.Reloc = 0; //will be set by firmware after erasing.
                    //reset monitor progress of firmware download to device
                    _currentProgress = 0;
                    break;
                }
            }
        }

        public uint Reloc
        {
            get { return _reloc; }
            set { _reloc = value; }
        }

        private ArrayList FirmwareFileCmds
        {
            get { return this._firmwareFileCmds; }
            set { this._firmwareFileCmds = value; }
        }
        private int FirmwareFileCmdIndex
        {
            get { return this._firmwareFileCmdIndex; }
            set { this._firmwareFileCmdIndex = value; }
        }

        /// <summary>
        /// Running CRC for program data only, not header or other commands.
        /// </summary>
        private ushort _runningCheckSum = 0xFFFF;
        public ushort RunningCheckSum
        {
            get { return _runningCheckSum; }
            set { _runningCheckSum = value; }
        }

        public bool RunThreads
        {
            get { return runThreads; }
        }

        public bool ThreadEnding
        {
            get { return _threadEnding; }
            set { _threadEnding = value; }
        }
        private bool _threadEnding = false;

        public int LargestCommandIndex
        {
            get { return _largestCommandIndex; }
            set { _largestCommandIndex = value; }
        }

        public int CurrentCommandIndex
        {
            get { return _currentCommandIndex; }
            set { _currentCommandIndex = value; }
        }

        public int CurrentProgress
        {
            get { return _currentProgress; }
            set { _currentProgress = value; }
        }

        public ushort CurrentProgressPercent
        {
            // Integer percentage of commands done. For example, 50 of 200 commands gives 25, and
            // the result is 0 when no list is set or the list is empty.
            get { return (ushort)((_firmwareFileCmds != null) && (_firmwareFileCmds.Count > 0) ? (_currentProgress * 100) / _firmwareFileCmds.Count : 0); }
        }

        public FWController.FWState HiQnetState
        {
            get { return _hiQnetState; }
            set { _hiQnetState = value; }
        }

        public ushort NodeAddress
        {
            get { return _nodeAddress; }
        }
        private ushort _nodeAddress;

        #region Tftp events

        /// <summary>
        /// Called when the TFTP transfer of a file has ended.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_Tftp_OnEndTransfer(object sender, nsoftware.IPWorks.TftpEndTransferEventArgs e)
        {
                // Counts the file as sent and flags the polling loop in TFTPThread to send the
                // next one.
                OnEndPutFile(e);
        }

        private void m_Tftp_OnError(object sender, nsoftware.IPWorks.TftpErrorEventArgs e)
        {
            // Passes the TFTP error description to abortUpdate. runThreads is not changed here.
            this.abortUpdate(this.NodeAddress, e.Description);
        }

        private void m_Tftp_OnTransfer(object sender, nsoftware.IPWorks.TftpTransferEventArgs e)
        {
            m_Tftp_Progress(e.BytesTransferred);
        }


        private void sendFile(Tftp m_Tftp, int fileIndex)
        {

            bool foundFile = false;

            // fileIndex indexes filesToSend, and each name is matched against fileNames with the
            // same '$' rule as LocateFirmwareFileCmds.
            string fileToSend = (string)bundle.filesToSend[fileIndex];
            foreach (string fName in bundle.fileNames)
            {
                int iFound = fName.IndexOf('$');
                string trimmedName = fName.Substring(iFound + 2);
                if (trimmedName.ToUpper() == fileToSend.ToUpper())
                {
                    foundFile = true;
                    //obtain fileSize for displaying progress bar.
                    try
                    {
                        // Opened only to read the length for progress. The stream is closed before
                        // PutFile reads the same file.
                        using (System.IO.FileStream fs = new System.IO.FileStream(fName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                        {
                            this.nTotalBytesThisFile = fs.Length; //used to display progress
                        }
                        m_Tftp.LocalFile = fName;

                        //just pick file name, skip path
                        int iSlashLast = trimmedName.LastIndexOf('\\');

                        if (iSlashLast >= 0)
                        {
                            m_Tftp.RemoteFile = trimmedName.Substring(iSlashLast + 1);
                        }
                        else
                        {
                            m_Tftp.RemoteFile = trimmedName;
                        }


                        // Transfer and end-of-transfer events are raised while the file is being
                        // put.
                        m_Tftp.PutFile();
                    }
                    catch (Exception ex)
                    {
                        this.runThreads = false;
                        this.abortUpdate(this.NodeAddress, ex.Message);
                    }
                    // Returns after the first matching name, whether the send succeeded or failed.
                    return;
                }
            }
            if (!foundFile)
            {
                this.runThreads = false;
                this.abortUpdate(this.NodeAddress, "Unable to find specified file " + fileToSend + " in the bundle.");
            }
        }

        private void OnEndPutFile(nsoftware.IPWorks.TftpEndTransferEventArgs e)
        {
            try
            {
                filesSent++;
                this.sendNextFile = true;
            }
            catch (System.Exception)
            {
                this.runThreads = false;
            }
        }


        // Reports the transfer progress of the current file
        void m_Tftp_Progress(long BytesTransferred)
        {
            // For example, 512 of 2048 bytes gives 0.25, which is reported as 25. A file length of
            // zero reports 0.
            float temp = nTotalBytesThisFile == 0 ? 0 : (float)BytesTransferred
                            / (float)nTotalBytesThisFile;
            ushort InProgress = (ushort)(temp * 100);
            // Progress is not reported once the update has been aborted.
            if (this.runThreads)
            {
                this.statusUpdate(this.NodeAddress, InProgress);
            }

        }

        public void AbortUpdating()
        {
            try
            {
                // runThreads is cleared first, so the thread's loops exit even when t is null or
                // already finished. Any exception from Abort is swallowed.
                runThreads = false;
                if (t != null)
                {
                    if (t.IsAlive)
                    {
                        t.Abort();
                    }
                }
            }
            catch { }
        }
        #endregion
    }
}
