using System.Drawing;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Tells the user that a HiQnet address is used twice; OK opens the networking setup.
    /// </summary>
    public class NotifyConflictingDevicesForm : Form
    {
        public Label lConflict = new Label();
        public Label label1 = new Label();
        public Button bOk = new Button();
        private readonly Button _bCancel = new Button();

        public NotifyConflictingDevicesForm()
        {
            Text = "HiQnet Address Conflict";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 130);
            lConflict.SetBounds(12, 12, 396, 36);
            label1.SetBounds(12, 52, 396, 36);
            label1.Text = "Press OK to change the device addresses.";
            bOk.Text = "OK";
            bOk.DialogResult = DialogResult.OK;
            bOk.SetBounds(252, 96, 75, 23);
            _bCancel.Text = "Close";
            _bCancel.DialogResult = DialogResult.Cancel;
            _bCancel.SetBounds(333, 96, 75, 23);
            Controls.AddRange(new Control[] { lConflict, label1, bOk, _bCancel });
            AcceptButton = bOk;
            CancelButton = _bCancel;
        }
    }
}
