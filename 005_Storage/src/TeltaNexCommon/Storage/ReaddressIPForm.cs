using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.TeltaNexUtils
{
    /// <summary>
    /// Asks for the new IP settings of the selected devices: DHCP, or a start IP address (one address a device,
    /// counting up from it), a subnet mask and a gateway.
    /// </summary>
    public class ReaddressIPForm : Form
    {
        private readonly CheckBox _dhcp = new CheckBox();
        private readonly TextBox _ip = new TextBox();
        private readonly TextBox _mask = new TextBox();
        private readonly TextBox _gateway = new TextBox();
        private readonly int _count;

        public ReaddressIPForm(IPAddress ipAddress, IPAddress subnetMask, IPAddress gateway, bool useDhcp, int count)
        {
            _count = count;
            Text = "Readdress Devices: IP";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 180);
            Label message = new Label();
            message.SetBounds(12, 12, 276, 20);
            message.Text = count + " device(s) will be readdressed.";
            _dhcp.SetBounds(12, 36, 276, 20);
            _dhcp.Text = "Obtain the IP addresses from a DHCP server";
            _dhcp.Checked = useDhcp;
            _dhcp.CheckedChanged += delegate { _ip.Enabled = _mask.Enabled = _gateway.Enabled = !_dhcp.Checked; };
            Control[] fields = { _ip, _mask, _gateway };
            string[] names = { "Start IP address:", "Subnet mask:", "Gateway:" };
            IPAddress[] values = { ipAddress, subnetMask, gateway };
            List<Control> controls = new List<Control> { message, _dhcp };
            for (int i = 0; i < fields.Length; i++)
            {
                Label label = new Label();
                label.SetBounds(12, 64 + i * 26, 120, 20);
                label.Text = names[i];
                fields[i].SetBounds(140, 62 + i * 26, 148, 20);
                fields[i].Text = values[i].ToString();
                fields[i].Enabled = !useDhcp;
                controls.Add(label);
                controls.Add(fields[i]);
            }
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(132, 148, 75, 23);
            // an address that can't be read keeps the dialog open
            ok.Click += delegate
            {
                if (!UseDHCP && (IPAddresses == null || SubnetMask == null || Gateway == null))
                    DialogResult = DialogResult.None;
            };
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(213, 148, 75, 23);
            controls.Add(ok);
            controls.Add(cancel);
            Controls.AddRange(controls.ToArray());
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public bool UseDHCP
        {
            get { return _dhcp.Checked; }
        }

        /// <summary>
        /// One address a device: the start address and the ones after it.
        /// </summary>
        public List<IPAddress> IPAddresses
        {
            get
            {
                IPAddress start = Parse(_ip);
                if (start == null)
                    return null;
                byte[] b = start.GetAddressBytes();
                uint first = (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
                List<IPAddress> addresses = new List<IPAddress>();
                for (uint i = 0; i < _count; i++)
                {
                    uint a = first + i;
                    addresses.Add(new IPAddress(new byte[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }));
                }
                return addresses;
            }
        }

        public IPAddress SubnetMask
        {
            get { return Parse(_mask); }
        }

        public IPAddress Gateway
        {
            get { return Parse(_gateway); }
        }

        private static IPAddress Parse(TextBox box)
        {
            IPAddress address;
            return IPAddress.TryParse(box.Text.Trim(), out address) ? address : null;
        }
    }
}
