using System;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    partial class SyncFileLoad
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance4 = new Infragistics.Win.Appearance();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncFileLoad));
            this._ultraExpandableGroupBox1 = new Infragistics.Win.Misc.UltraExpandableGroupBox();
            this.ultraExpandableGroupBoxPanel1 = new Infragistics.Win.Misc.UltraExpandableGroupBoxPanel();
            this._restoreDefaults = new Infragistics.Win.Misc.UltraButton();
            this._alwaysUseTheseSettings = new System.Windows.Forms.CheckBox();
            this._excludePresets = new System.Windows.Forms.RadioButton();
            this._includePresets = new System.Windows.Forms.RadioButton();
            this._sendToNetwork = new Infragistics.Win.Misc.UltraButton();
            this._receiveFromNetwork = new Infragistics.Win.Misc.UltraButton();
            this._workOffline = new Infragistics.Win.Misc.UltraButton();
            this.teltaNexBackground1 = new TELTANEX.VALRIBEX.Utils.TeltaNexBackground();
            ((System.ComponentModel.ISupportInitialize)(this._ultraExpandableGroupBox1)).BeginInit();
            this._ultraExpandableGroupBox1.SuspendLayout();
            this.ultraExpandableGroupBoxPanel1.SuspendLayout();
            this.teltaNexBackground1.SuspendLayout();
            this.SuspendLayout();
            // 
            // _ultraExpandableGroupBox1
            // 
            appearance1.BackColor = System.Drawing.Color.Transparent;
            this._ultraExpandableGroupBox1.Appearance = appearance1;
            this._ultraExpandableGroupBox1.Controls.Add(this.ultraExpandableGroupBoxPanel1);
            this._ultraExpandableGroupBox1.Expanded = false;
            this._ultraExpandableGroupBox1.ExpandedSize = new System.Drawing.Size(333, 141);
            this._ultraExpandableGroupBox1.Location = new System.Drawing.Point(17, 202);
            this._ultraExpandableGroupBox1.Name = "_ultraExpandableGroupBox1";
            this._ultraExpandableGroupBox1.Size = new System.Drawing.Size(333, 21);
            this._ultraExpandableGroupBox1.TabIndex = 0;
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
            this.ultraExpandableGroupBoxPanel1.Size = new System.Drawing.Size(327, 119);
            this.ultraExpandableGroupBoxPanel1.TabIndex = 0;
            this.ultraExpandableGroupBoxPanel1.Visible = false;
            // 
            // _restoreDefaults
            // 
            this._restoreDefaults.Location = new System.Drawing.Point(249, 80);
            this._restoreDefaults.Name = "_restoreDefaults";
            this._restoreDefaults.Size = new System.Drawing.Size(75, 36);
            this._restoreDefaults.TabIndex = 3;
            this._restoreDefaults.Text = "Restore\r\nDefaults";
            this._restoreDefaults.Click += new System.EventHandler(this._restoreDefaults_Click);
            // 
            // _alwaysUseTheseSettings
            // 
            this._alwaysUseTheseSettings.AutoSize = true;
            this._alwaysUseTheseSettings.Location = new System.Drawing.Point(22, 84);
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
            // _sendToNetwork
            // 
            appearance2.Image = global::Storage.Properties.Resources.To_network;
            appearance2.ImageHAlign = Infragistics.Win.HAlign.Right;
            appearance2.TextHAlignAsString = "Left";
            this._sendToNetwork.Appearance = appearance2;
            this._sendToNetwork.ImageSize = new System.Drawing.Size(224, 42);
            this._sendToNetwork.Location = new System.Drawing.Point(20, 19);
            this._sendToNetwork.Name = "_sendToNetwork";
            this._sendToNetwork.Size = new System.Drawing.Size(330, 48);
            this._sendToNetwork.TabIndex = 1;
            this._sendToNetwork.Text = "Send to\r\nNetwork";
            this._sendToNetwork.Click += new System.EventHandler(this._sendToNetwork_Click);
            // 
            // _receiveFromNetwork
            // 
            appearance3.Image = global::Storage.Properties.Resources.From_network;
            appearance3.ImageHAlign = Infragistics.Win.HAlign.Right;
            appearance3.TextHAlignAsString = "Left";
            this._receiveFromNetwork.Appearance = appearance3;
            this._receiveFromNetwork.ImageSize = new System.Drawing.Size(224, 42);
            this._receiveFromNetwork.Location = new System.Drawing.Point(20, 73);
            this._receiveFromNetwork.Name = "_receiveFromNetwork";
            this._receiveFromNetwork.Size = new System.Drawing.Size(330, 48);
            this._receiveFromNetwork.TabIndex = 2;
            this._receiveFromNetwork.Text = "Receive from\r\nNetwork";
            this._receiveFromNetwork.Click += new System.EventHandler(this._receiveFromNetwork_Click);
            // 
            // _workOffline
            // 
            appearance4.Image = global::Storage.Properties.Resources.Offline;
            appearance4.ImageHAlign = Infragistics.Win.HAlign.Right;
            appearance4.TextHAlignAsString = "Left";
            this._workOffline.Appearance = appearance4;
            this._workOffline.ImageSize = new System.Drawing.Size(224, 42);
            this._workOffline.Location = new System.Drawing.Point(20, 127);
            this._workOffline.Name = "_workOffline";
            this._workOffline.Size = new System.Drawing.Size(330, 48);
            this._workOffline.TabIndex = 3;
            this._workOffline.Text = "Work\r\nOffline";
            this._workOffline.Click += new System.EventHandler(this._workOffline_Click);
            // 
            // teltaNexBackground1
            // 
            this.teltaNexBackground1.AutoSize = true;
            this.teltaNexBackground1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.teltaNexBackground1.Controls.Add(this._sendToNetwork);
            this.teltaNexBackground1.Controls.Add(this._workOffline);
            this.teltaNexBackground1.Controls.Add(this._ultraExpandableGroupBox1);
            this.teltaNexBackground1.Controls.Add(this._receiveFromNetwork);
            this.teltaNexBackground1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.teltaNexBackground1.Location = new System.Drawing.Point(0, 0);
            this.teltaNexBackground1.Name = "teltaNexBackground1";
            this.teltaNexBackground1.Size = new System.Drawing.Size(366, 349);
            this.teltaNexBackground1.TabIndex = 4;
            // 
            // SyncFileLoad
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(366, 349);
            this.Controls.Add(this.teltaNexBackground1);
            this.HelpButton = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(374, 36);
            this.Name = "SyncFileLoad";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = TeltaNexStrings.APP_NAME + ": File Load";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.SyncFileLoad_Load);
            this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.SyncFileLoad_HelpButtonClicked);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SyncFileLoad_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SyncFileLoad_FormClosing);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.SyncFileLoad_HelpRequested);
            ((System.ComponentModel.ISupportInitialize)(this._ultraExpandableGroupBox1)).EndInit();
            this._ultraExpandableGroupBox1.ResumeLayout(false);
            this.ultraExpandableGroupBoxPanel1.ResumeLayout(false);
            this.ultraExpandableGroupBoxPanel1.PerformLayout();
            this.teltaNexBackground1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Infragistics.Win.Misc.UltraExpandableGroupBox _ultraExpandableGroupBox1;
        private Infragistics.Win.Misc.UltraExpandableGroupBoxPanel ultraExpandableGroupBoxPanel1;
        private Infragistics.Win.Misc.UltraButton _sendToNetwork;
        private Infragistics.Win.Misc.UltraButton _receiveFromNetwork;
        private Infragistics.Win.Misc.UltraButton _workOffline;
        private System.Windows.Forms.RadioButton _excludePresets;
        private System.Windows.Forms.RadioButton _includePresets;
        private Infragistics.Win.Misc.UltraButton _restoreDefaults;
        private System.Windows.Forms.CheckBox _alwaysUseTheseSettings;
        private TeltaNexBackground teltaNexBackground1;
    }
}
