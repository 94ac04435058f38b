using System;
using System.Drawing;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.TeltaNexUtils
{
    /// <summary>
    /// Asks for the new HiQnet addresses of the selected devices: a start address and the increment from one
    /// device to the next. The spinner flags say whether the user changed the value (DeviceAddresser readdresses only then).
    /// </summary>
    public class ReaddressDevicesForm : Form
    {
        private readonly NumericUpDown _start = new NumericUpDown();
        private readonly NumericUpDown _increment = new NumericUpDown();

        public ReaddressDevicesForm(ushort startAddress, ushort addressIncrement, int count)
        {
            Text = "Readdress Devices: HiQnet";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 130);
            Label message = new Label();
            message.SetBounds(12, 12, 276, 20);
            message.Text = count + " device(s) will be readdressed.";
            Spinner(_start, "Start address:", 40, startAddress);
            _start.ValueChanged += delegate { StartAddressSpinnerClick = true; };
            Spinner(_increment, "Increment:", 66, addressIncrement);
            _increment.ValueChanged += delegate { AddressIncrementSpinnerClick = true; };
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(132, 98, 75, 23);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(213, 98, 75, 23);
            Controls.AddRange(new Control[] { message, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Spinner(NumericUpDown spinner, string text, int y, ushort value)
        {
            Label label = new Label();
            label.SetBounds(12, y + 2, 120, 20);
            label.Text = text;
            spinner.SetBounds(140, y, 80, 20);
            spinner.Minimum = 1;
            spinner.Maximum = 65534;
            spinner.Value = Math.Max(spinner.Minimum, Math.Min(spinner.Maximum, value));
            Controls.Add(label);
            Controls.Add(spinner);
        }

        public ushort StartAddress
        {
            get { return (ushort)_start.Value; }
        }

        public ushort AddressIncrement
        {
            get { return (ushort)_increment.Value; }
        }

        public bool StartAddressSpinnerClick { get; private set; }

        public bool AddressIncrementSpinnerClick { get; private set; }
    }
}
