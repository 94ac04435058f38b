using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Storage.AVB;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The AVB (Ethernet audio) streams from the Venue menu: connects a signal one device sends (its talker stream)
    /// to an AVB input of another (a listener stream), and shows the AVB devices' streams, bandwidth and media clock,
    /// where the selected stream is renamed (to the name typed above the list) or torn down and a device made the media clock master.
    /// </summary>
    public partial class MainWindow
    {
        private void InitializeAvb()
        {
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Connect AVB &Stream...", null, delegate { ConnectAvbStream(); }));
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("AVB S&treams...", null, delegate { ShowAvbStreams(); }));
        }

        /// <summary>
        /// The venue's devices that have an AVB side.
        /// </summary>
        public List<Node> AvbDevices()
        {
            return NodeCollectionManager.Instance.RootNodeCollection.AllNodesList.Where(n => n.EthernetAVB != null).ToList();
        }

        /// <summary>
        /// Sends the talker's signal in a talker stream (a free one, or the one already carrying it) and has the
        /// listener take it into its AVB input; a talker stream no listener takes is cleared again.
        /// </summary>
        public bool ConnectAvbStream(IEthernetAVB talker, IEthernetAVBSignal signal, IEthernetAVB listener, IEthernetAVBChannel channel)
        {
            IAvbTalkerStream stream;
            ushort slotIndex;
            if (!talker.TryProduceAudio(signal, out stream, out slotIndex))
            {
                SetStatus("Device " + talker.NodeId + " has no free talker stream for " + signal.FullName);
                return false;
            }
            if (!listener.TryConsumeAudio(stream, slotIndex, talker.NodeId, channel))
            {
                EthernetAVUtilities.ClearTalkerStreamIfNoListeners(NodeCollectionManager.Instance.AvbNodeList, talker.NodeId, stream.StreamId);
                SetStatus("Device " + listener.NodeId + " has no free listener stream or pool slot for " + signal.FullName);
                return false;
            }
            SetStatus(signal.FullName + " goes to " + channel.FullName + " in stream " + stream.StreamIdReadable);
            return true;
        }

        public void RenameAvbStream(IAvbTalkerStream stream, string name)
        {
            stream.Name = name;
        }

        /// <summary>
        /// Tears down a talker stream and the listener streams (and routes) that take it.
        /// </summary>
        public void TearDownAvbStream(IAvbTalkerStream stream)
        {
            EthernetAVUtilities.TearDownStreamAndDependents(NodeCollectionManager.Instance.AvbNodeList, stream);
        }

        /// <summary>
        /// Makes the device the media clock master of the devices of its media clock domain.
        /// </summary>
        public void MakeMediaClockMaster(IEthernetAVB master)
        {
            byte domain = master.MediaClockManager.GlobalMediaClockId;
            foreach (IEthernetAVB avb in NodeCollectionManager.Instance.AvbNodeList)
            {
                if (avb.MediaClockManager.GlobalMediaClockId == domain)
                    avb.MediaClockManager.MasterAddress = master.NodeId;
            }
        }

        /// <summary>
        /// The lines the streams window shows: each AVB device with its bandwidth and media clock, its configured
        /// talker and listener streams with their signals, and its routed AVB inputs.
        /// </summary>
        public List<string> AvbStreamLines()
        {
            List<string> lines = new List<string>();
            foreach (Node n in AvbDevices())
            {
                IEthernetAVB avb = n.EthernetAVB;
                AvbMediaClockManagerViewModel clock = avb.MediaClockManager;
                lines.Add(string.Format("{0} {1}: up {2}%, down {3}%, media clock {4} master {5} ({6})", n.Address, n.Name,
                    avb.UpLinkNetworkBandwidthUsed, avb.DownLinkNetworkBandwidthUsed, clock.GlobalMediaClockId, clock.MasterAddress,
                    (AvbConstants.MediaClockMasterState)clock.MediaClockMaster.Value));
                foreach (IAvbTalkerStream s in avb.ConfiguredTalkerStreams)
                    lines.Add(string.Format("  talker {0} \"{1}\": {2}", s.StreamIdReadable, s.Name, string.Join(", ", s.SlotMapSignalNames)));
                foreach (IAvbListenerStream s in avb.ConfiguredListenerStreams)
                    lines.Add(string.Format("  listener {0} \"{1}\" from {2}: {3}", s.StreamIdReadable, s.Name, s.TalkerNodeId, string.Join(", ", s.SlotMapSignalNames)));
                foreach (IEthernetAVBChannel c in avb.Channels.Where(c => c.IsRoutedToAvb))
                    lines.Add(string.Format("  {0} <- {1}", c.Name, c.RoutingState));
            }
            return lines;
        }

        private void ConnectAvbStream()
        {
            List<Node> devices = AvbDevices();
            using (Form ask = new Form())
            {
                ComboBox talker = AvbPick(ask, "Talker", devices);
                ComboBox signal = AvbPick(ask, "Signal", null);
                ComboBox listener = AvbPick(ask, "Listener", devices);
                ComboBox channel = AvbPick(ask, "AVB input", null);
                talker.SelectedIndexChanged += delegate { AvbFill(signal, ((Node)talker.SelectedItem).EthernetAVB.Signals); };
                listener.SelectedIndexChanged += delegate { AvbFill(channel, ((Node)listener.SelectedItem).EthernetAVB.Channels); };
                Button ok = new Button();
                ok.Text = "Connect";
                ok.Dock = DockStyle.Bottom;
                ok.DialogResult = DialogResult.OK;
                ask.Text = "Connect AVB Stream";
                ask.Controls.Add(ok);
                ask.AcceptButton = ok;
                if (ask.ShowDialog(this) == DialogResult.OK && signal.SelectedItem != null && channel.SelectedItem != null)
                    ConnectAvbStream(((Node)talker.SelectedItem).EthernetAVB, (IEthernetAVBSignal)signal.SelectedItem,
                        ((Node)listener.SelectedItem).EthernetAVB, (IEthernetAVBChannel)channel.SelectedItem);
            }
        }

        private static ComboBox AvbPick(Form form, string label, IEnumerable<Node> devices)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.FormattingEnabled = true;   // WinForms raises Format only then
            box.Dock = DockStyle.Top;
            box.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                Node n = e.ListItem as Node;
                IEthernetAVBSignal s = e.ListItem as IEthernetAVBSignal;
                IEthernetAVBChannel c = e.ListItem as IEthernetAVBChannel;
                e.Value = n != null ? n.Address + " " + n.Name : (s != null ? s.FullName : (c != null ? c.Name : e.Value));
            };
            if (devices != null)
                AvbFill(box, devices);
            Label text = new Label();
            text.Text = label;
            text.Dock = DockStyle.Top;
            form.Controls.Add(box);
            form.Controls.Add(text);
            return box;
        }

        private static void AvbFill(ComboBox box, System.Collections.IEnumerable items)
        {
            box.Items.Clear();
            foreach (object o in items)
                box.Items.Add(o);
        }

        private void ShowAvbStreams()
        {
            using (Form view = new Form())
            {
                ListBox list = new ListBox();
                list.Dock = DockStyle.Fill;
                TextBox name = new TextBox();
                name.Dock = DockStyle.Top;
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 32;
                System.Action refresh = delegate
                {
                    list.Items.Clear();
                    foreach (string line in AvbStreamLines())
                        list.Items.Add(line);
                };
                AvbButton(buttons, "Rename", delegate
                {
                    IAvbTalkerStream s = SelectedAvbTalkerStream(list);
                    if (s != null)
                        RenameAvbStream(s, name.Text);
                    refresh();
                });
                AvbButton(buttons, "Tear Down", delegate
                {
                    IAvbTalkerStream s = SelectedAvbTalkerStream(list);
                    if (s != null)
                        TearDownAvbStream(s);
                    refresh();
                });
                AvbButton(buttons, "Clock Master", delegate
                {
                    Node n = SelectedAvbDevice(list);
                    if (n != null)
                        MakeMediaClockMaster(n.EthernetAVB);
                    refresh();
                });
                view.Text = "AVB Streams";
                view.Width = 700;
                view.Controls.Add(list);
                view.Controls.Add(name);
                view.Controls.Add(buttons);
                refresh();
                view.ShowDialog(this);
            }
        }

        private static void AvbButton(FlowLayoutPanel buttons, string text, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Click += click;
            buttons.Controls.Add(b);
        }

        /// <summary>
        /// The device of the selected line (or of the device line above it).
        /// </summary>
        private Node SelectedAvbDevice(ListBox list)
        {
            int i = list.SelectedIndex;
            while (i > 0 && ((string)list.Items[i]).StartsWith(" "))
                i--;
            if (i < 0)
                return null;
            string address = ((string)list.Items[i]).Split(' ')[0];
            return AvbDevices().FirstOrDefault(n => n.Address.ToString() == address);
        }

        /// <summary>
        /// The talker stream of the selected line: a talker line, or a listener line's talker.
        /// </summary>
        private IAvbTalkerStream SelectedAvbTalkerStream(ListBox list)
        {
            string line = list.SelectedItem as string;
            if (line == null || !line.StartsWith(" "))
                return null;
            string id = line.Trim().Split(' ')[1];
            foreach (Node n in AvbDevices())
            {
                IAvbTalkerStream s = n.EthernetAVB.ConfiguredTalkerStreams.FirstOrDefault(t => t.StreamIdReadable == id);
                if (s != null)
                    return s;
            }
            return null;
        }
    }
}
