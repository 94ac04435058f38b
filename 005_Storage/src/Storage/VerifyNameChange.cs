using System.Drawing;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Asks, when a file gives a device another name, whether to keep the file's name (Yes) or the device's (No);
    /// "Use this answer for the other devices" keeps the answer in NameChangeSetting.
    /// </summary>
    public class VerifyNameChange : Form
    {
        public enum NameChangeType
        {
            Ask,
            Keep,
            Replace
        }

        /// <summary>
        /// This is static, so one answer covers every later dialog. It stays Ask until the box is
        /// checked.
        /// </summary>
        public static NameChangeType NameChangeSetting = NameChangeType.Ask;

        /// <summary>
        /// Cleared by any dialog closing; nothing here sets it back.
        /// </summary>
        public static bool FirstTimeForGroup = true;

        private readonly CheckBox _applyToAll = new CheckBox();

        public VerifyNameChange(string fileName, string deviceName)
        {
            Text = TELTANEX.VALRIBEX.Utils.TeltaNexStrings.APP_NAME;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 120);
            Label question = new Label();
            question.SetBounds(12, 12, 396, 40);
            question.Text = "The file names this device \"" + fileName + "\"; it is called \"" + deviceName + "\".\nUse the name from the file?";
            _applyToAll.SetBounds(12, 56, 396, 20);
            _applyToAll.Text = "Use this answer for the other devices";
            Button yes = new Button();
            yes.Text = "&Yes";
            yes.DialogResult = DialogResult.Yes;
            yes.SetBounds(252, 86, 75, 23);
            Button no = new Button();
            no.Text = "&No";
            no.DialogResult = DialogResult.No;
            no.SetBounds(333, 86, 75, 23);
            Controls.AddRange(new Control[] { question, _applyToAll, yes, no });
            AcceptButton = yes;
            CancelButton = no;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            FirstTimeForGroup = false;
            // The answer is kept only when the box is checked. Yes keeps the file's name. No,
            // Escape or closing the window all count as not Yes and store Replace.
            if (_applyToAll.Checked)
                NameChangeSetting = DialogResult == DialogResult.Yes ? NameChangeType.Keep : NameChangeType.Replace;
        }
    }
}
