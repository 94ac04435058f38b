using System;
using System.Drawing;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Asks how to address the devices of an imported venue: keep their addresses, or give them new ones
    /// from a start address in steps of an increment (the only choice when they conflict with the venue's).
    /// </summary>
    public class ImportVenueWizard : Form
    {
        public enum ConflictMode
        {
            StopOnAddressConflict,
            InternalNumbersOnlyConflict,
            NoConflict
        }

        private readonly Label _message = new Label();
        private readonly RadioButton _keep = new RadioButton();
        private readonly RadioButton _readdress = new RadioButton();
        private readonly NumericUpDown _start = new NumericUpDown();
        private readonly NumericUpDown _increment = new NumericUpDown();

        public ImportVenueWizard()
        {
            Text = "Import Venue";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 190);
            _message.SetBounds(12, 12, 396, 36);
            _keep.SetBounds(12, 52, 396, 20);
            _keep.Text = "Keep the device addresses of the file";
            _readdress.SetBounds(12, 76, 396, 20);
            _readdress.Text = "Give the devices new addresses";
            Label startLabel = new Label();
            startLabel.SetBounds(30, 104, 120, 20);
            startLabel.Text = "Start address:";
            _start.SetBounds(150, 102, 80, 20);
            _start.Minimum = 1;
            _start.Maximum = 65534;
            Label incLabel = new Label();
            incLabel.SetBounds(30, 130, 120, 20);
            incLabel.Text = "Increment:";
            _increment.SetBounds(150, 128, 80, 20);
            _increment.Minimum = 1;
            _increment.Maximum = 1000;
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(252, 158, 75, 23);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(333, 158, 75, 23);
            Controls.AddRange(new Control[] { _message, _keep, _readdress, startLabel, _start, incLabel, _increment, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public void Populate(ConflictMode mode, ushort startAddress, ushort increment, int count)
        {
            _start.Value = Math.Max(_start.Minimum, Math.Min(_start.Maximum, startAddress));
            _increment.Value = Math.Max(_increment.Minimum, Math.Min(_increment.Maximum, increment));
            _keep.Enabled = mode != ConflictMode.StopOnAddressConflict;
            _keep.Checked = mode == ConflictMode.NoConflict;
            _readdress.Checked = !_keep.Checked;
            _message.Text = count + " device(s) will be imported." +
                (mode == ConflictMode.StopOnAddressConflict ? " Their addresses conflict with devices of the venue." :
                 mode == ConflictMode.InternalNumbersOnlyConflict ? " Their internal numbers conflict with the venue's." : "");
        }

        public bool NeedReaddress
        {
            get { return _readdress.Checked; }
        }

        public ushort StartAddress
        {
            get { return (ushort)_start.Value; }
        }

        public ushort AddressIncrement
        {
            get { return (ushort)_increment.Value; }
        }
    }
}
