/*
 * Shows a dialog for a discovered device that asks whether to send settings to it, receive
 * settings from it or work offline, with options for applying to all and for including presets.
 * The constructor copies the caller's preferences into a private working object and seeds the
 * choice flags from it. Load pushes those flags and the show/enable switches into the controls,
 * and the checkbox and radio handlers keep the flags in step. Each action button sets one flag and
 * closes the form. On close, the choices are written into the working object, which is copied back
 * to the caller's preferences only when "Always Use these Settings" is checked.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using System;
    using System.Resources;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.ServiceProcess;
    using Infragistics.Win.Misc;
    using Infragistics.Win.UltraWinGrid;
    using Infragistics.Win;
    using TELTANEX.VALRIBEX.Utils;
    using TELTANEX.VALRIBEX.AccessControl;
    using TELTANEX.VALRIBEX.TeltaNexEventLog;
    using TELTANEX.VALRIBEX.TeltaNexApp;

    /// <summary>
    /// Summary description for SyncDiscoveredDevice.
    /// </summary>
    public class SyncDiscoveredDevice : System.Windows.Forms.Form
    {
        /// <summary>
        /// The selections are held as plain flags. Because _userChoices is a struct field used
        /// directly, each property setter updates the field in place; reading it through a property
        /// or local copy would lose the writes.
        /// </summary>
        private struct UserChoices
        {
            private bool _applyToAll;
            private bool _alwaysUseTheseSettings;
            private bool _includePresets;
            private bool _sendToDevice;
            private bool _receiveFromDevice;
            private bool _workOffline;

            public bool ApplyToAll { get { return _applyToAll; } set { _applyToAll = value; } }
            public bool AlwaysUseTheseSettings { get { return _alwaysUseTheseSettings; } set { _alwaysUseTheseSettings = value; } }
            public bool IncludePresets { get { return _includePresets; } set { _includePresets = value; } }
            public bool SendToDevice { get { return _sendToDevice; } set { _sendToDevice = value; } }
            public bool ReceiveFromDevice { get { return _receiveFromDevice; } set { _receiveFromDevice = value; } }
            public bool WorkOffline { get { return _workOffline; } set { _workOffline = value; } }
        }

        /// <summary>
        /// Working copy that is edited on close. The caller's object in _origPrefs is overwritten
        /// from it only when AlwaysUseTheseSettings is set.
        /// </summary>
        private ISyncPreferences _prefs = new SyncPreferences();
        private ISyncPreferences _origPrefs;
        private UserChoices _userChoices;
        private ushort _deviceNodeAddress;
        private string _deviceName;
        private string _cancelButtonText;

        /// <summary>
        /// These default to true, so the three-argument constructor enables every control. They are
        /// applied only in Load.
        /// </summary>
        private bool _showCancelButton = true;
        private bool _showAllCheckbox = true;
        private bool _showSendButton = true;
        private bool _showReceiveButton = true;
        private bool _showPresetsCheckbox = true;

		private System.ComponentModel.IContainer components;
		private Infragistics.Win.Misc.UltraButton _workOffline;
		private Infragistics.Win.Misc.UltraButton _receiveFromDevice;
		private Infragistics.Win.Misc.UltraButton _sendToDevice;
		private Infragistics.Win.Misc.UltraExpandableGroupBox _ultraExpandableGroupBox1;
		private Infragistics.Win.Misc.UltraExpandableGroupBoxPanel ultraExpandableGroupBoxPanel1;
        private Infragistics.Win.Misc.UltraButton _restoreDefaults;
        private System.Windows.Forms.CheckBox _alwaysUseTheseSettings;
        private System.Windows.Forms.RadioButton _excludePresets;
        private System.Windows.Forms.RadioButton _includePresets;
        private System.Windows.Forms.CheckBox _applyToAll;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label _nodeAddressLabel;
        private System.Windows.Forms.Label _nodeNameLabel;
        private TELTANEX.VALRIBEX.Utils.TeltaNexBackground teltaNexBackground1;
        
        /// <summary>
        /// Checks the flags in a fixed priority: receive, then send, then work offline. For
        /// example, Receive with ApplyToAll set gives ReceiveAllSettings, and IncludePresets is
        /// ignored for receives. Send with ApplyToAll unset and IncludePresets false gives
        /// SendExcludingPresets.
        /// </summary>
        public SyncDeviceResult Result
        {
            get
            {
                SyncDeviceResult res = SyncDeviceResult.Cancel;
                if (_userChoices.ReceiveFromDevice)
                {
                    res = _userChoices.ApplyToAll ? SyncDeviceResult.ReceiveAllSettings : SyncDeviceResult.ReceiveSettings;
                }
                else if (_userChoices.SendToDevice)
                {
                    if(_userChoices.ApplyToAll)
                    {
                        res = _userChoices.IncludePresets ? SyncDeviceResult.SendAllSettings : SyncDeviceResult.SendAllExcludingPresets;
                    }
                    else
                    {
                        res = _userChoices.IncludePresets ? SyncDeviceResult.SendSettings : SyncDeviceResult.SendExcludingPresets;
                    }
                }
                else if(_userChoices.WorkOffline)
                {
                    res = SyncDeviceResult.Cancel;
                }
                else
                {
                    // Reached when no action flag is set, for example when Result is read before
                    // any button has closed the form.
                    RenriRa.Log(ushort.MinValue, logType.Audit, logCategory.AccessControl, logPriority.Low, DateTime.Now, "SyncDiscoveredDevice Logic error", "Form instantiated but Show() not called.");
                    res = SyncDeviceResult.Cancel;

                }
                return res;
            }
        }

        /// <summary>
        /// FormClosing and FormClosed use this to tell a button-driven close from a close through
        /// the window frame.
        /// </summary>
        public bool ButtonClicked { get { return _userChoices.WorkOffline || _userChoices.SendToDevice || _userChoices.ReceiveFromDevice; } }

        /// <summary>
        /// The chained constructor runs first, building the controls and copying prefs. Only then
        /// are the switches overridden, which is before Load reads them.
        /// </summary>
        public SyncDiscoveredDevice(ISyncPreferences prefs, 
            ushort deviceNodeAddress, 
            string deviceName,
            bool showCancelButton,
            bool showAllCheckbox, 
            bool showSendButton, 
            bool showReceiveButton, 
            bool showPresetsCheckbox,
            string cancelButtonText)
            : this(prefs, deviceNodeAddress, deviceName)
        {
            _showCancelButton = showCancelButton;
            _showAllCheckbox = showAllCheckbox;
            _showSendButton = showSendButton;
            _showReceiveButton = showReceiveButton;
            _showPresetsCheckbox = showPresetsCheckbox;
            _cancelButtonText = cancelButtonText;
        }

        public SyncDiscoveredDevice(
            ISyncPreferences prefs,
            ushort deviceNodeAddress,
            string deviceName)
        {
            // Required for Windows Form Designer support
            InitializeComponent();
            _origPrefs = prefs;
            // Fills the private object from the caller's preferences, so the edits made in
            // FormClosed go to _prefs rather than to prefs.
            _prefs.Copy(prefs);
            _deviceNodeAddress = deviceNodeAddress;
            _deviceName = deviceName;

            // Only IncludePresets comes from the stored preferences. ApplyToAll is not set here
            // and keeps the struct default of false, matching the unchecked Apply to All box.
            PopulateUserChoicesFromLocalPrefs();
        }

        private void SyncDiscoveredDevice_Load(object sender, System.EventArgs e)
        {
            _nodeAddressLabel.Text = _deviceNodeAddress.ToString();
            _nodeNameLabel.Text = _deviceName;
            _ultraExpandableGroupBox1_ExpandedStateChanged(sender, e);
            // Setting Checked on the radios raises their CheckedChanged handlers. Both write
            // IncludePresets with the same value, so the flag is unchanged.
            _includePresets.Checked = _userChoices.IncludePresets;
            _excludePresets.Checked = !_userChoices.IncludePresets;
            _alwaysUseTheseSettings.Checked = _userChoices.AlwaysUseTheseSettings;

            // Hiding the "all" option forces Apply to All and Always Use off and locks them, so
            // Result can only produce the single-device variants.
            if (!_showAllCheckbox)
            {
                _applyToAll.Checked = false;
                _applyToAll.Enabled = false;
                _alwaysUseTheseSettings.Checked = false;
                _alwaysUseTheseSettings.Enabled = false;
            }
            if (!_showCancelButton)
            {
                this._workOffline.Enabled = false;
            }
            // Any non-empty text replaces the Work Offline caption. FormClosing compares this text
            // with "Cancel" to choose its prompt.
            if (!string.IsNullOrEmpty(_cancelButtonText))
            {
                this._workOffline.Text = _cancelButtonText;
            }
            // Checking Include raises its handler, so IncludePresets becomes true. With the radios
            // and Restore Defaults locked, a send can only yield SendSettings or SendAllSettings.
            if (!_showPresetsCheckbox)
            {
                _includePresets.Checked = true;
                _excludePresets.Checked = false;
                _includePresets.Enabled = false;
                _excludePresets.Enabled = false;
                _restoreDefaults.Enabled = false;
            }
            if (!_showReceiveButton)
            {
                this._receiveFromDevice.Enabled = false;
            }
            if (!_showSendButton)
            {
                this._sendToDevice.Enabled = false;
            }
            if (!_showSendButton && !_showReceiveButton && !_showCancelButton)
            {
                this._showCancelButton = true;
            }
        }

        /// <summary>
        /// Runs for every close, including the Close call made by each button. Once a button has
        /// set its flag, ButtonClicked is true and the prompt is skipped.
        /// </summary>
        private void SyncDiscoveredDevice_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (!this.ButtonClicked)
            {
                String text;
                String caption;
                // The match is exact and case-sensitive. Any other caption, or none, uses the Work
                // Offline wording.
                if (!string.IsNullOrEmpty(_cancelButtonText) 
                    && _cancelButtonText.Equals("Cancel"))
                {
                    text = "Do you wish to Cancel this sync?";
                    caption = TeltaNexStrings.APP_NAME + ": Cancel";
                }
                else
                {
                    text = "Do you wish to Work Offline?";
                    caption = TeltaNexStrings.APP_NAME + ": Work Offline";
                }
                DialogResult result = MessageBox.Show(text,
                    caption,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                // Answering No cancels the close and leaves the dialog open with no flag set.
                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Yes is treated as the Work Offline button, so ButtonClicked is true by the time
                // FormClosed runs.
                this._workOffline_Click(sender, e);
            }
        }

        private void SyncDiscoveredDevice_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (!this.ButtonClicked)
            {
                TeltaNexEventLog.RenriRa.Log(ushort.MinValue, logType.Audit, logCategory.AccessControl, logPriority.Low, DateTime.Now, "SyncDiscoveredDevice Logic error", "FormClosed but not ButtonClicked.");
            }
            // Each button closes the form at once, so one flag is expected. For example, Send
            // alone gives 1+0+0 = 1 and nothing is logged.
            int buttonsClicked = (_userChoices.SendToDevice ? 1 : 0) + (_userChoices.ReceiveFromDevice ? 1 : 0) + (_userChoices.WorkOffline ? 1 : 0);
            if (buttonsClicked != 1)
            {
                TeltaNexEventLog.RenriRa.Log(ushort.MinValue, logType.Audit, logCategory.AccessControl, logPriority.Low, DateTime.Now, "SyncDiscoveredDevice Logic error", "Number of buttons clicked is (" + buttonsClicked.ToString() + "), expected (1).");
            }

            // This must run before the copy below so that the caller's preferences receive the
            // action just chosen.
            PopulateLocalPrefsFromUserChoices();
            // Without Always Use, the caller's preferences are left as they were and the choice
            // applies only to this dialog.
            if (_userChoices.AlwaysUseTheseSettings)
            {
                _origPrefs.Copy(_prefs);
            }
        }
        private void _ultraExpandableGroupBox1_ExpandedStateChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Setting the flag before Close lets FormClosing skip its prompt and lets FormClosed
        /// record a send.
        /// </summary>
        private void _sendToDevice_Click(object sender, System.EventArgs e)
        {
            _userChoices.SendToDevice = true;
            Close();
        }

        private void _receiveFromDevice_Click(object sender, System.EventArgs e)
        {
            _userChoices.ReceiveFromDevice = true;
            Close();
        }

        private void _workOffline_Click(object sender, System.EventArgs e)
        {
            _userChoices.WorkOffline = true;
            Close();
        }

        /// <summary>
        /// The help topic opens parented to the form registered as "MainForm". Any exception is
        /// logged instead of being passed on, and e is never read.
        /// </summary>
        void SyncDiscoveredDevice_HelpButtonClicked(object sender, CancelEventArgs e)
        {
            try
            {
                Help.ShowHelp((Form)DeskTopCollection.Instance["MainForm"], TeltaNexApplication.HelpNameSpace, "SA_Help.chm::/Discovered_Device.htm");
            }
            catch (Exception ex)
            {
                RenriRa.Log(ushort.MinValue, logType.Audit, logCategory.AccessControl, logPriority.Low, DateTime.Now, "SyncDiscoveredDevice_HelpButtonClicked", ex.ToString());
            }
        }

        void SyncDiscoveredDevice_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // Passing null is accepted only because the handler never reads its event argument.
            this.SyncDiscoveredDevice_HelpButtonClicked(sender, null);
        }

        /// <summary>
        /// Setting these controls raises their handlers, so IncludePresets becomes true and
        /// AlwaysUseTheseSettings false. That re-enables Apply to All but leaves its checked state
        /// unchanged.
        /// </summary>
        private void _restoreDefaults_Click(object sender, System.EventArgs e)
        {
            _alwaysUseTheseSettings.Checked = false;
            _includePresets.Checked = true;
            _excludePresets.Checked = false;
        }

        private void _applyToAll_CheckedChanged(object sender, System.EventArgs e)
        {
            _userChoices.ApplyToAll = _applyToAll.Checked;
        }

        private void _includePresets_CheckedChanged(object sender, System.EventArgs e)
        {
            _userChoices.IncludePresets = _includePresets.Checked;
        }

        private void _excludePresets_CheckedChanged(object sender, System.EventArgs e)
        {
            // Both radios write the same flag. Because they are exclusive within one panel, the
            // last handler to fire agrees with the first.
            _userChoices.IncludePresets = ! _excludePresets.Checked;
        }

        /// <summary>
        /// Checking this forces Apply to All on and locks it, and unchecking unlocks it without
        /// clearing it.
        /// </summary>
        private void _alwaysUseTheseSettings_CheckedChanged(object sender, System.EventArgs e)
        {
            _userChoices.AlwaysUseTheseSettings = _alwaysUseTheseSettings.Checked;
            if (_userChoices.AlwaysUseTheseSettings)
            {
                // if 'Always Use These Settings' is checked, force 'Apply to All' to be checked
                if (!_userChoices.ApplyToAll)
                {
                    // Setting Checked raises _applyToAll_CheckedChanged synchronously, which is
                    // why the flag can be checked straight afterwards.
                    _applyToAll.Checked = true;
                    _applyToAll.Enabled = false;
                    // Validate that setting user choice also set it
                    if (!_userChoices.ApplyToAll)
                    {
                        TeltaNexEventLog.RenriRa.Log(ushort.MinValue, logType.Audit, logCategory.AccessControl, logPriority.Low, DateTime.Now, "SyncDiscoveredDevice Logic error", "_applyToAll_CheckedChanged() did not set _userChoices.ApplyToAll to true.");
                    }
                }
            }
            else
            {
                // if 'Always Use These Settings' is not checked, allow 'Apply to All' to be modified
                _applyToAll.Enabled = true;
            }
        }

        private void PopulateUserChoicesFromLocalPrefs()
        {
            _userChoices.IncludePresets = _prefs.DiscoveredDevice.IncludePresets;
            // Clearing the action flags means Result and ButtonClicked report nothing until a
            // button is clicked.
            _userChoices.ReceiveFromDevice = false;
            _userChoices.SendToDevice = false;
            _userChoices.WorkOffline = false;
            _userChoices.AlwaysUseTheseSettings = false;
        }

        private void PopulateLocalPrefsFromUserChoices()
        {
            // AlwaysAsk mirrors Work Offline. For example, clicking Receive stores AlwaysAsk
            // false, ReceiveSettings true and SendSettings false.
            _prefs.DiscoveredDevice.AlwaysAsk = _userChoices.WorkOffline;
            _prefs.DiscoveredDevice.ReceiveSettings = _userChoices.ReceiveFromDevice;
            _prefs.DiscoveredDevice.SendSettings = _userChoices.SendToDevice;
            _prefs.DiscoveredDevice.IncludePresets = _userChoices.IncludePresets;
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are released only on an explicit dispose, not during
			// finalization.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
			Infragistics.Win.Appearance appearance4 = new Infragistics.Win.Appearance();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncDiscoveredDevice));
			this._workOffline = new Infragistics.Win.Misc.UltraButton();
			this._receiveFromDevice = new Infragistics.Win.Misc.UltraButton();
			this._sendToDevice = new Infragistics.Win.Misc.UltraButton();
			this._ultraExpandableGroupBox1 = new Infragistics.Win.Misc.UltraExpandableGroupBox();
			this.ultraExpandableGroupBoxPanel1 = new Infragistics.Win.Misc.UltraExpandableGroupBoxPanel();
			this._restoreDefaults = new Infragistics.Win.Misc.UltraButton();
			this._alwaysUseTheseSettings = new System.Windows.Forms.CheckBox();
			this._excludePresets = new System.Windows.Forms.RadioButton();
			this._includePresets = new System.Windows.Forms.RadioButton();
			this._applyToAll = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this._nodeAddressLabel = new System.Windows.Forms.Label();
			this._nodeNameLabel = new System.Windows.Forms.Label();
			this.teltaNexBackground1 = new TELTANEX.VALRIBEX.Utils.TeltaNexBackground();
			((System.ComponentModel.ISupportInitialize)(this._ultraExpandableGroupBox1)).BeginInit();
			this._ultraExpandableGroupBox1.SuspendLayout();
			this.ultraExpandableGroupBoxPanel1.SuspendLayout();
			this.teltaNexBackground1.SuspendLayout();
			this.SuspendLayout();
			// 
			// _workOffline
			// 
			appearance1.Image = global::Storage.Properties.Resources.Offline;
			appearance1.ImageHAlign = Infragistics.Win.HAlign.Right;
			appearance1.TextHAlignAsString = "Left";
			this._workOffline.Appearance = appearance1;
			this._workOffline.ImageSize = new System.Drawing.Size(224, 42);
			this._workOffline.Location = new System.Drawing.Point(20, 182);
			this._workOffline.Name = "_workOffline";
			this._workOffline.Size = new System.Drawing.Size(330, 48);
			this._workOffline.TabIndex = 7;
			this._workOffline.Text = "Work\r\nOffline";
			this._workOffline.Click += new System.EventHandler(this._workOffline_Click);
			// 
			// _receiveFromDevice
			// 
			appearance2.Image = global::Storage.Properties.Resources.From_device;
			appearance2.ImageHAlign = Infragistics.Win.HAlign.Right;
			appearance2.TextHAlignAsString = "Left";
			this._receiveFromDevice.Appearance = appearance2;
			this._receiveFromDevice.ImageSize = new System.Drawing.Size(224, 42);
			this._receiveFromDevice.Location = new System.Drawing.Point(20, 128);
			this._receiveFromDevice.Name = "_receiveFromDevice";
			this._receiveFromDevice.Size = new System.Drawing.Size(330, 48);
			this._receiveFromDevice.TabIndex = 6;
			this._receiveFromDevice.Text = "Receive from\r\nDevice";
			this._receiveFromDevice.Click += new System.EventHandler(this._receiveFromDevice_Click);
			// 
			// _sendToDevice
			// 
			appearance3.Image = global::Storage.Properties.Resources.To_device;
			appearance3.ImageHAlign = Infragistics.Win.HAlign.Right;
			appearance3.TextHAlignAsString = "Left";
			this._sendToDevice.Appearance = appearance3;
			this._sendToDevice.ImageSize = new System.Drawing.Size(224, 42);
			this._sendToDevice.Location = new System.Drawing.Point(20, 74);
			this._sendToDevice.Name = "_sendToDevice";
			this._sendToDevice.Size = new System.Drawing.Size(330, 48);
			this._sendToDevice.TabIndex = 5;
			this._sendToDevice.Text = "Send to\r\nDevice";
			this._sendToDevice.Click += new System.EventHandler(this._sendToDevice_Click);
			// 
			// _ultraExpandableGroupBox1
			// 
			appearance4.BackColor = System.Drawing.Color.Transparent;
			this._ultraExpandableGroupBox1.Appearance = appearance4;
			this._ultraExpandableGroupBox1.Controls.Add(this.ultraExpandableGroupBoxPanel1);
			this._ultraExpandableGroupBox1.Expanded = false;
			this._ultraExpandableGroupBox1.ExpandedSize = new System.Drawing.Size(333, 124);
			this._ultraExpandableGroupBox1.Location = new System.Drawing.Point(17, 274);
			this._ultraExpandableGroupBox1.Name = "_ultraExpandableGroupBox1";
			this._ultraExpandableGroupBox1.Size = new System.Drawing.Size(333, 21);
			this._ultraExpandableGroupBox1.TabIndex = 4;
			this._ultraExpandableGroupBox1.Text = "Advanced";
			this._ultraExpandableGroupBox1.ExpandedStateChanged += new System.EventHandler(this._ultraExpandableGroupBox1_ExpandedStateChanged);
			// 
			// ultraExpandableGroupBoxPanel1
			// 
			this.ultraExpandableGroupBoxPanel1.Controls.Add(this._restoreDefaults);
			this.ultraExpandableGroupBoxPanel1.Controls.Add(this._alwaysUseTheseSettings);
			this.ultraExpandableGroupBoxPanel1.Controls.Add(this._excludePresets);
			this.ultraExpandableGroupBoxPanel1.Controls.Add(this._includePresets);
			this.ultraExpandableGroupBoxPanel1.Location = new System.Drawing.Point(-10000, -10000);
			this.ultraExpandableGroupBoxPanel1.Name = "ultraExpandableGroupBoxPanel1";
			this.ultraExpandableGroupBoxPanel1.Size = new System.Drawing.Size(327, 102);
			this.ultraExpandableGroupBoxPanel1.TabIndex = 0;
			this.ultraExpandableGroupBoxPanel1.Visible = false;
			// 
			// _restoreDefaults
			// 
			this._restoreDefaults.Location = new System.Drawing.Point(249, 63);
			this._restoreDefaults.Name = "_restoreDefaults";
			this._restoreDefaults.Size = new System.Drawing.Size(75, 36);
			this._restoreDefaults.TabIndex = 3;
			this._restoreDefaults.Text = "Restore\r\nDefaults";
			this._restoreDefaults.Click += new System.EventHandler(this._restoreDefaults_Click);
			// 
			// _alwaysUseTheseSettings
			// 
			this._alwaysUseTheseSettings.AutoSize = true;
			this._alwaysUseTheseSettings.Location = new System.Drawing.Point(22, 67);
			this._alwaysUseTheseSettings.Name = "_alwaysUseTheseSettings";
			this._alwaysUseTheseSettings.Size = new System.Drawing.Size(151, 17);
			this._alwaysUseTheseSettings.TabIndex = 2;
			this._alwaysUseTheseSettings.Text = "Always Use these Settings";
			this._alwaysUseTheseSettings.UseVisualStyleBackColor = true;
			this._alwaysUseTheseSettings.CheckedChanged += new System.EventHandler(this._alwaysUseTheseSettings_CheckedChanged);
			// 
			// _excludePresets
			// 
			this._excludePresets.AutoSize = true;
			this._excludePresets.Location = new System.Drawing.Point(22, 27);
			this._excludePresets.Name = "_excludePresets";
			this._excludePresets.Size = new System.Drawing.Size(133, 17);
			this._excludePresets.TabIndex = 1;
			this._excludePresets.TabStop = true;
			this._excludePresets.Text = "Do not Include Presets";
			this._excludePresets.UseVisualStyleBackColor = true;
			this._excludePresets.CheckedChanged += new System.EventHandler(this._excludePresets_CheckedChanged);
			// 
			// _includePresets
			// 
			this._includePresets.AutoSize = true;
			this._includePresets.Location = new System.Drawing.Point(22, 3);
			this._includePresets.Name = "_includePresets";
			this._includePresets.Size = new System.Drawing.Size(98, 17);
			this._includePresets.TabIndex = 0;
			this._includePresets.TabStop = true;
			this._includePresets.Text = "Include Presets";
			this._includePresets.UseVisualStyleBackColor = true;
			this._includePresets.CheckedChanged += new System.EventHandler(this._includePresets_CheckedChanged);
			// 
			// _applyToAll
			// 
			this._applyToAll.AutoSize = true;
			this._applyToAll.BackColor = System.Drawing.Color.Transparent;
			this._applyToAll.Location = new System.Drawing.Point(144, 251);
			this._applyToAll.Name = "_applyToAll";
			this._applyToAll.Size = new System.Drawing.Size(78, 17);
			this._applyToAll.TabIndex = 4;
			this._applyToAll.Text = "Apply to All";
			this._applyToAll.UseVisualStyleBackColor = false;
			this._applyToAll.CheckedChanged += new System.EventHandler(this._applyToAll_CheckedChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(20, 18);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(85, 13);
			this.label1.TabIndex = 8;
			this.label1.Text = "Device Address:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(20, 42);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(75, 13);
			this.label2.TabIndex = 9;
			this.label2.Text = "Device Name:";
			// 
			// _nodeAddressLabel
			// 
			this._nodeAddressLabel.AutoSize = true;
			this._nodeAddressLabel.Location = new System.Drawing.Point(111, 18);
			this._nodeAddressLabel.Name = "_nodeAddressLabel";
			this._nodeAddressLabel.Size = new System.Drawing.Size(35, 13);
			this._nodeAddressLabel.TabIndex = 10;
			this._nodeAddressLabel.Text = "label3";
			// 
			// _nodeNameLabel
			// 
			this._nodeNameLabel.AutoSize = true;
			this._nodeNameLabel.Location = new System.Drawing.Point(111, 42);
			this._nodeNameLabel.Name = "_nodeNameLabel";
			this._nodeNameLabel.Size = new System.Drawing.Size(35, 13);
			this._nodeNameLabel.TabIndex = 11;
			this._nodeNameLabel.Text = "label4";
			// 
			// teltaNexBackground1
			// 
			this.teltaNexBackground1.AutoSize = true;
			this.teltaNexBackground1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.teltaNexBackground1.Controls.Add(this.label1);
			this.teltaNexBackground1.Controls.Add(this._nodeNameLabel);
			this.teltaNexBackground1.Controls.Add(this._ultraExpandableGroupBox1);
			this.teltaNexBackground1.Controls.Add(this._nodeAddressLabel);
			this.teltaNexBackground1.Controls.Add(this._sendToDevice);
			this.teltaNexBackground1.Controls.Add(this.label2);
			this.teltaNexBackground1.Controls.Add(this._receiveFromDevice);
			this.teltaNexBackground1.Controls.Add(this._workOffline);
			this.teltaNexBackground1.Controls.Add(this._applyToAll);
			this.teltaNexBackground1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.teltaNexBackground1.Location = new System.Drawing.Point(0, 0);
			this.teltaNexBackground1.Name = "teltaNexBackground1";
			this.teltaNexBackground1.Size = new System.Drawing.Size(366, 405);
			this.teltaNexBackground1.TabIndex = 12;
			// 
			// SyncDiscoveredDevice
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.ClientSize = new System.Drawing.Size(366, 405);
			this.Controls.Add(this.teltaNexBackground1);
			this.HelpButton = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(374, 36);
			this.Name = "SyncDiscoveredDevice";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = TELTANEX.VALRIBEX.Utils.TeltaNexStrings.APP_NAME + ": Discovered Device";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.SyncDiscoveredDevice_Load);
			this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.SyncDiscoveredDevice_HelpButtonClicked);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SyncDiscoveredDevice_FormClosed);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SyncDiscoveredDevice_FormClosing);
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.SyncDiscoveredDevice_HelpRequested);
			((System.ComponentModel.ISupportInitialize)(this._ultraExpandableGroupBox1)).EndInit();
			this._ultraExpandableGroupBox1.ResumeLayout(false);
			this.ultraExpandableGroupBoxPanel1.ResumeLayout(false);
			this.ultraExpandableGroupBoxPanel1.PerformLayout();
			this.teltaNexBackground1.ResumeLayout(false);
			this.teltaNexBackground1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
