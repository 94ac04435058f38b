/*
 * Asks how to reconcile a loaded file with the network: send everything (with or without presets),
 * receive everything, or work offline. The constructor copies the caller's preferences into a
 * private working copy and seeds the choices struct from it. Load then mirrors those choices into
 * the checkboxes and sets the caption from the load reason. Each action button records one flag
 * and closes the form; closing with the window's X asks for confirmation and otherwise counts as
 * working offline. On close, choices are written into the working copy and copied back to the
 * caller's preferences only when always-use is checked; the caller then reads Result.
 */
using System;
using System.Windows.Forms;

using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage {

    public partial class SyncFileLoad:Form {

        /// <summary>
        /// Holds the dialog's in-progress answers. Because _userChoices is a field of this value
        /// type, setters called on it change the stored value in place; copying it into a local
        /// variable first would change only the copy.
        /// </summary>
        private struct UserChoices {

            private bool _alwaysUseTheseSettings;
            public bool AlwaysUseTheseSettings { get { return _alwaysUseTheseSettings; } set { _alwaysUseTheseSettings = value; } }

            private bool _includePresets;
            public bool IncludePresets { get { return _includePresets; } set { _includePresets = value; } }

            private bool _sendToNetwork;
            public bool SendToNetwork { get { return _sendToNetwork; } set { _sendToNetwork = value; } }

            private bool _receiveFromNetwork;
            public bool ReceiveFromNetwork { get { return _receiveFromNetwork; } set { _receiveFromNetwork = value; } }

            private bool _workOffline;
            public bool WorkOffline { get { return _workOffline; } set { _workOffline = value; } }
        }

        /// <summary>
        /// _origPrefs is the caller's object, changed only on close when always-use is checked;
        /// _prefs is the private working copy that every other edit goes to.
        /// </summary>
        private ISyncPreferences _origPrefs;
        private ISyncPreferences _prefs = new SyncPreferences();
        private UserChoices _userChoices;
        private FileLoadReasonSubtype _reason;

        /// <summary>
        /// Chosen in priority order: receive wins over send, and send wins over offline. For
        /// example, if both ReceiveFromNetwork and SendToNetwork were true, the result is
        /// ReceiveAll. With no flag set, as before any button press or close, it logs an error and
        /// returns Cancel; working offline also maps to Cancel.
        /// </summary>
        public SyncDeviceResult Result 
        {
            get 
            {
                SyncDeviceResult result = SyncDeviceResult.Cancel;
            
                if (_userChoices.ReceiveFromNetwork == true) 
                {
                    result = SyncDeviceResult.ReceiveAll;
                }
                else if (_userChoices.SendToNetwork == true) 
                {
                    result = _userChoices.IncludePresets == true ? SyncDeviceResult.SendAllWithPresets : SyncDeviceResult.SendAllExceptPresets;
                }  
                else if (_userChoices.WorkOffline == true) 
                {
                    result = SyncDeviceResult.Cancel;

                }
                else
                {
                    RenriRa.Log (0, logType.ERROR, logCategory.SIMPLE, logPriority.HIGH, DateTime.Now, "SyncFileLoad Logic error", "Form instantiated but Show() not called.");
                    result = SyncDeviceResult.Cancel;
                }
            
                return (result);
            }
        }

        /// <summary>
        /// True once any of the three action flags is set; the closing handlers use it to tell a
        /// button press from closing the window directly.
        /// </summary>
        public bool ButtonClicked 
        {
            get {return (_userChoices.WorkOffline || _userChoices.SendToNetwork || _userChoices.ReceiveFromNetwork); }
        }

        public SyncFileLoad(ISyncPreferences prefs, FileLoadReasonSubtype reason) 
        {

            InitializeComponent();

            _origPrefs = prefs;
            // The working copy must be filled first, since the next call reads IncludePresets from
            // it; all action flags and always-use start false.
            _prefs.Copy(prefs);

            this.PopulateUserChoicesFromLocalPrefs();

            _reason = reason;          
        }

        #region Dialog Event Handlers
        private void SyncFileLoad_Load(object sender, EventArgs e) 
        {
            switch (_reason) 
            {
                case FileLoadReasonSubtype.CopyPasteReason:
                    this.Text = TeltaNexStrings.APP_NAME + ": Paste Onto Device";
                    break;
                case FileLoadReasonSubtype.DeviceFileLoadReason:
                    this.Text = TeltaNexStrings.APP_NAME + ": Load Device File";
                    break;
                case FileLoadReasonSubtype.UndoDeleteReason:
                    this.Text = TeltaNexStrings.APP_NAME + ": Undo Device Delete";
                    break;
                case FileLoadReasonSubtype.VenueFileLoadReason:
                    this.Text =  TeltaNexStrings.APP_NAME  + ": Load Venue File";
                    break;
                case FileLoadReasonSubtype.None:
                    break;
                default:
                    break;
            }

            // The two preset boxes get opposite values so that whichever CheckedChanged handler
            // runs, IncludePresets keeps the value it already has.
            _includePresets.Checked = _userChoices.IncludePresets;
            _excludePresets.Checked = !_userChoices.IncludePresets;
            _alwaysUseTheseSettings.Checked = _userChoices.AlwaysUseTheseSettings;

            // Receiving is offered only while always-use is unchecked, so receive cannot be picked
            // together with always-use; at load always-use is false, so the button starts enabled.
            _receiveFromNetwork.Enabled =!_userChoices.AlwaysUseTheseSettings;
        }

        private void SyncFileLoad_FormClosing(object sender, FormClosingEventArgs e) 
        {

            // Work offline happens to occur by default when the user presses the x in the corner.  It could be expected or unexpected.
            // This will give the user the chance to reject the performance of that specific operation.
            if (!ButtonClicked) 
            {
                DialogResult dr = MessageBox.Show("Do you wish to Work Offline?", TeltaNexStrings.APP_NAME + ": Work Offline", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            
                // Any answer but Yes cancels the close and leaves the dialog open with no choice
                // recorded; Yes records WorkOffline through the same handler as the button, so
                // ButtonClicked is true afterwards.
                if (dr != DialogResult.Yes) 
                {
                    e.Cancel = true;
                    return;
                }
                else
                {
                    this._workOffline_Click (sender, e);
                }
            }
        }

        private void SyncFileLoad_FormClosed(object sender, FormClosedEventArgs e) 
        {
            if (!ButtonClicked) 
            {
                RenriRa.Log (0, logType.ERROR, logCategory.SIMPLE, logPriority.HIGH, DateTime.Now, "SyncFileLoad Logic error", "FormClosed but not ButtonClicked.");
            }

            // Exactly one action flag is expected, since each button sets its flag and closes at
            // once; any other count is logged, but the close still proceeds.
            int numClicked = 0;
            numClicked += _userChoices.SendToNetwork == true ? 1 : 0;
            numClicked += _userChoices.ReceiveFromNetwork == true ? 1 : 0;
            numClicked += _userChoices.WorkOffline == true ? 1 : 0;

            if (numClicked != 1) 
            {
                RenriRa.Log (0, logType.ERROR, logCategory.SIMPLE, logPriority.HIGH, DateTime.Now, "SyncFileLoad Logic error", "Number of buttons clicked is (" + numClicked + "), expected (1).");
            }

            // Choices always go into the working copy, but they reach the caller's preferences
            // only when always-use is checked; otherwise they are dropped with this form.
            PopulateLocalPrefsFromUserChoices();

            if (_userChoices.AlwaysUseTheseSettings) 
            {
                _origPrefs.Copy(_prefs);
            }


        }

        private void _ultraExpandableGroupBox1_ExpandedStateChanged(object sender, EventArgs e) 
        {


        }

        private void _sendToNetwork_Click(object sender, EventArgs e) 
        {
            _userChoices.SendToNetwork = true;
            Close();
        }

        private void _receiveFromNetwork_Click(object sender, EventArgs e) 
        {

            _userChoices.ReceiveFromNetwork = true;
            Close();
        }

        private void _workOffline_Click(object sender, EventArgs e) 
        {
            _userChoices.WorkOffline = true;
            Close();
        }

        /// <summary>
        /// Resets to include presets with always-use off; the choices struct follows through the
        /// CheckedChanged handlers, which also re-enable the receive button.
        /// </summary>
        private void _restoreDefaults_Click(object sender, EventArgs e) 
        {
            _alwaysUseTheseSettings.Checked = false;
            _includePresets.Checked = true;
            _excludePresets.Checked = false;
        }

        private void SyncFileLoad_HelpButtonClicked(object sender, System.ComponentModel.CancelEventArgs e) 
        {
            try 
            {
                // Any exception from showing help is caught and only logged, so the dialog stays
                // usable.
                Help.ShowHelp((Form)DeskTopCollection.Instance["MainForm"], TeltaNexApplication.HelpNameSpace, "SA_Help.chm::/Load_Device_File.htm");
            }
            catch (Exception ex) 
            {
                RenriRa.Log(0, logType.ERROR, logCategory.SIMPLE, logPriority.HIGH, DateTime.Now, nameof (SyncFileLoad_HelpButtonClicked), ex.ToString());
            }
        }

        private void SyncFileLoad_HelpRequested(object sender, HelpEventArgs hlpevent) 
        {
            // Null is passed as the event arguments, which the help handler never reads.
            this.SyncFileLoad_HelpButtonClicked (sender, null);
        }
        private void _includePresets_CheckedChanged(object sender, EventArgs e) 
        {
            _userChoices.IncludePresets = _includePresets.Checked;
        }
        /// <summary>
        /// Kept as the inverse of the include box, so both handlers write the same field and the
        /// box changed last decides.
        /// </summary>
        private void _excludePresets_CheckedChanged(object sender, EventArgs e) 
        {
            _userChoices.IncludePresets = !_excludePresets.Checked;
        }

        private void _alwaysUseTheseSettings_CheckedChanged(object sender, EventArgs e) 
        {

            _userChoices.AlwaysUseTheseSettings = _alwaysUseTheseSettings.Checked;
            _receiveFromNetwork.Enabled = !_userChoices.AlwaysUseTheseSettings;
        }
        #endregion //Dialog Event Handlers

        #region helper functions
        private void PopulateUserChoicesFromLocalPrefs() 
        {
            _userChoices.IncludePresets = _prefs.FileLoad.IncludePresets;
            _userChoices.ReceiveFromNetwork = false;
            _userChoices.SendToNetwork = false;
            _userChoices.WorkOffline = false;
            _userChoices.AlwaysUseTheseSettings = false;

        }

        private void PopulateLocalPrefsFromUserChoices() 
        {
            _prefs.FileLoad.AlwaysAsk = _userChoices.WorkOffline;
            _prefs.FileLoad.ReceiveSettings = _userChoices.ReceiveFromNetwork;
            _prefs.FileLoad.SendSettings = _userChoices.SendToNetwork;
            _prefs.FileLoad.IncludePresets = _userChoices.IncludePresets;
        }
        #endregion //helper functions

    }
}
