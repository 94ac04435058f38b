/*
 * Shows a message in a read-only, scrolling text box under the given title. The OK button closes
 * the dialog with DialogResult.OK, and the Help button opens a page inside SA_Help.chm through the
 * application's help namespace.
 */
using System;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage {
    /// <summary>
    /// Display a form with a message, an OK button, and a help button which will
    /// display a help topic.
    /// </summary>
    public class ErrorHelpForm : Form {
        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        private Button m_OKButton;
        private Button m_HelpButton;
        private TextBox m_MsgTextBox;
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.m_OKButton = new System.Windows.Forms.Button();
            this.m_HelpButton = new System.Windows.Forms.Button();
            this.m_MsgTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // m_OKButton
            // 
            this.m_OKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_OKButton.Location = new System.Drawing.Point(12, 72);
            this.m_OKButton.Name = "m_OKButton";
            this.m_OKButton.Size = new System.Drawing.Size(75, 23);
            this.m_OKButton.TabIndex = 0;
            this.m_OKButton.Text = "OK";
            this.m_OKButton.UseVisualStyleBackColor = true;
            // 
            // m_HelpButton
            // 
            this.m_HelpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_HelpButton.Location = new System.Drawing.Point(173, 72);
            this.m_HelpButton.Name = "m_HelpButton";
            this.m_HelpButton.Size = new System.Drawing.Size(75, 23);
            this.m_HelpButton.TabIndex = 2;
            this.m_HelpButton.Text = "Help";
            this.m_HelpButton.UseVisualStyleBackColor = true;
            this.m_HelpButton.Click += new System.EventHandler(this.m_HelpButton_Click);
            // 
            // m_MsgTextBox
            // 
            this.m_MsgTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_MsgTextBox.Location = new System.Drawing.Point(12, 8);
            this.m_MsgTextBox.Multiline = true;
            this.m_MsgTextBox.Name = "m_MsgTextBox";
            this.m_MsgTextBox.ReadOnly = true;
            this.m_MsgTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.m_MsgTextBox.Size = new System.Drawing.Size(235, 50);
            this.m_MsgTextBox.TabIndex = 3;
            // 
            // ErrorHelpForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(260, 107);
            this.ControlBox = false;
            this.Controls.Add(this.m_MsgTextBox);
            this.Controls.Add(this.m_HelpButton);
            this.Controls.Add(this.m_OKButton);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ErrorHelpForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Error or Warning";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region constructor
        public ErrorHelpForm(string message, string title, string helpPage) {
            // This must run before the text box or title is set, because the controls are created
            // here.
            this.InitializeComponent();  //already provided by MS.

            //put text into the correct spots
            m_MsgTextBox.Text = message;
            this.Text = title;
            
            //remember the help page for later.
            m_HelpPage = helpPage;
        }
        #endregion

        #region helpers
        /// <summary>
        /// Holds the page name passed to the constructor until Help is clicked.
        /// </summary>
        protected string m_HelpPage;
        #endregion

        private void m_HelpButton_Click(object sender, EventArgs e) {
            string chmName = "SA_Help.chm";
            // Joins the help file and page into one help path; for example, page "errors.htm"
            // becomes "SA_Help.chm::/errors.htm".
            string fullHelpFile = chmName + "::/" + m_HelpPage;
            Help.ShowHelp(this, TeltaNexApplication.HelpNameSpace, fullHelpFile);
        }

    }
}
