using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window's line arrays and ground stacks: the Venue menu adds a ground stack beside "Add Array", moves a box of
    /// an array up and connects the circuits of an array or stack to the amplifiers of the venue's racks; the venue view
    /// shows each device's position (and circuit) in its container.
    /// </summary>
    public partial class MainWindow
    {
        private void InitializeArrays()
        {
            ToolStripMenuItem venue = _venueMenu;
            // First throws InvalidOperationException if no item carries exactly this text,
            // mnemonic ampersand included, so renaming Add Array stops window setup.
            ToolStripItem addArray = venue.DropDownItems.Cast<ToolStripItem>().First(item => item.Text == "Add A&rray");
            int index = venue.DropDownItems.IndexOf(addArray);
            // The three items go straight after Add Array in this order, each one index further
            // on.
            venue.DropDownItems.Insert(index + 1, new ToolStripMenuItem("Add &Ground Stack", null, delegate { AddGroundStack(); }));
            venue.DropDownItems.Insert(index + 2, new ToolStripMenuItem("Move &Up", null, delegate { MoveSelectedUp(); }));
            // SelectedGroup may not be a container; the resulting null is turned away by
            // ConnectCircuits.
            venue.DropDownItems.Insert(index + 3, new ToolStripMenuItem("&Connect Circuits", null, delegate { ConnectCircuits(SelectedGroup() as ContainerCollection); }));
        }

        /// <summary>
        /// Adds a ground stack to the selected group.
        /// </summary>
        public GroundStack AddGroundStack()
        {
            NodeCollectionManager ncm = NodeCollectionManager.Instance;
            GroundStack stack = ncm.AddGroundStack(SelectedGroup().Path, Point.Empty, ncm.GenerateUniqueName("Ground Stack", SelectedGroup()));
            IsDirty = true;
            RefreshVenueView();
            return stack;
        }

        /// <summary>
        /// Where a new device goes in a line array (the array's insertion rules; none: it may not hang there) or a ground stack
        /// (the first free cell, down each column in turn); elsewhere the container places it.
        /// </summary>
        partial void PlaceInContainer(IVenueDevice device, string groupPath, ref bool add)
        {
            NodeCollection group = NodeCollectionManager.Instance.FindNodeCollectionByPath(groupPath);
            SpeakerArray array = group as SpeakerArray;
            GroundStack stack = group as GroundStack;
            if (array != null)
            {
                // 0 means the device may not hang in this array; real rows start at 1.
                ushort row = SpeakerArrayLogic.GetInsertionPosition(device.ProductName, array);
                add = row != 0;
                if (!add)
                {
                    SetStatus(device.ProductName + " can't hang in " + array.Name);
                    return;
                }
                // A space is opened at that row, in column 0, before the device is hinted to it.
                array.InsertSpaces(new Point(0, row), 1);
                device.LocationHint = new Point(0, row);
            }
            else if (stack != null)
            {
                // Point.Empty doubles as "not found". Rows start at 1, so a found cell is never
                // (0,0). The loops stop at the first free cell.
                Point cell = Point.Empty;
                for (int column = 0; column < stack.NumCols && cell.IsEmpty; column++)
                {
                    // Rows run from 1 to GetNumSpaces inclusive; a column with 3 spaces checks
                    // rows 1, 2 and 3.
                    for (int row = 1; row <= stack.GetNumSpaces((ushort)column) && cell.IsEmpty; row++)
                    {
                        if (stack.GetDeviceAtPosition(new Point(column, row)) == null)
                            cell = new Point(column, row);
                    }
                }
                add = !cell.IsEmpty;
                if (!add)
                    SetStatus(stack.Name + " is full");
                device.LocationHint = cell;
            }
        }

        /// <summary>
        /// Moves the selected device of a line array up a position: its position leaves its circuit first (the array shifts
        /// the circuits of the positions it passes) and the array's circuits are made again for the new order.
        /// </summary>
        private void MoveSelectedUp()
        {
            IVenueItem item = SelectedItem();
            SpeakerArray array = item == null ? null : item.Parent as SpeakerArray;
            // Position 1 is the top, so a device there has nowhere to go.
            if (array != null && array.PositionOf(item).Y > 1)
            {
                Point position = array.PositionOf(item);
                // Must come before RepositionDevice: the position leaves its circuit while it is
                // still where the circuit knows it.
                array.RemovePositionFromCircuit(position);
                array.RepositionDevice(item, new Point(position.X, position.Y - 1));
                // The circuits are made again once the new order is final.
                array.SetCircuitMode();
                IsDirty = true;
                RefreshVenueView();
            }
        }

        /// <summary>
        /// Connects each circuit of an array or stack with free bandpasses to the next amplifier of the venue's racks whose
        /// output channels are free: channel i drives bandpass i. An array pushes its LAC EQ to the amplifier.
        /// </summary>
        public void ConnectCircuits(ContainerCollection container)
        {
            if (!(container is SpeakerArray) && !(container is GroundStack))
                return;
            List<Node> amps = NodeCollectionManager.Instance.GetNodeCollectionList().OfType<Rack>().SelectMany(rack => rack.AllNodes.Cast<Node>()).ToList();
            List<ArrayCircuit> circuits = container is SpeakerArray ? ((SpeakerArray)container).GetCircuits() : ((GroundStack)container).GetCircuits();
            // Circuits that already have bandpasses are skipped, so running this again connects
            // only the rest.
            foreach (ArrayCircuit circuit in circuits.Where(c => !c.HasAssociatedBandpasses))
            {
                // An amplifier counts as free when its first output channel has no association.
                // The cast holds because every node came from a rack. With none left, the
                // remaining circuits stay unconnected.
                Node amp = amps.FirstOrDefault(a => !((Rack)a.Parent).GetBandpass(a, 0).HasAssociation);
                if (amp == null)
                    break;
                ConnectCircuit(circuit, amp);
            }
            IsDirty = true;
            RefreshVenueView();
        }

        /// <summary>
        /// Connects a circuit's bandpasses to an amplifier's output channels, the rack bandpass taking the circuit's type.
        /// </summary>
        public static void ConnectCircuit(ICircuit circuit, Node amp)
        {
            Rack rack = (Rack)amp.Parent;
            rack.GetBandpass(amp, 0); // the rack makes the amplifier's circuit when first asked
            RackCircuit rackCircuit = (RackCircuit)rack.GetCircuitById(amp.Address);
            for (int i = 0; i < circuit.NumberOfBandpasses; i++)
            {
                // Stops when the amplifier has fewer channels than the circuit has bandpasses: a
                // three-bandpass circuit on a two-channel amplifier connects bandpasses 0 and 1
                // only.
                RackBandpass channel = rack.GetBandpass(amp, i) as RackBandpass;
                if (channel == null)
                    break;
                // Both sides are associated: the rack circuit learns the bandpass, and the circuit
                // learns the channel.
                rackCircuit.Associate(channel.ChannelData, circuit.GetBandpass(i));
                circuit.Associate(i, channel);
            }
        }

        /// <summary>
        /// The venue view shows a device in a container at its position, with the circuit of its array or stack.
        /// </summary>
        static partial void ShowPosition(TreeNode treeNode, NodeCollection group, IVenueItem item)
        {
            ContainerCollection container = group as ContainerCollection;
            if (container == null || !(item is IVenueDevice))
                return;
            Point position = container.PositionOf(item);
            int circuit = container is SpeakerArray ? ((SpeakerArray)container).GetCircuitIdForPosition(position)
                : container is GroundStack ? ((GroundStack)container).GetCircuitIdForPosition(position) : 0;
            // Stacks show their column counted from 1, then the row, so (0,2) reads "1,2: name";
            // arrays show only the row. Circuit 0 is left off.
            treeNode.Text = (container is GroundStack ? position.X + 1 + "," : "") + position.Y + ": " + item.Name + (circuit != 0 ? " (Circuit " + circuit + ")" : "");
        }

        /// <summary>
        /// A passive device in a container is written with its position there, and read back into it.
        /// </summary>
        static partial void WritePosition(NodeCollection group, PassiveDevice device, XElement element)
        {
            ContainerCollection container = group as ContainerCollection;
            if (container != null)
            {
                Point position = container.PositionOf(device);
                // Written as "X,Y", e.g. "0,3"; ReadPosition splits it back on the comma.
                element.SetAttributeValue("Position", position.X + "," + position.Y);
            }
        }

        static partial void ReadPosition(XElement element, IVenueDevice device)
        {
            XAttribute position = element.Attribute("Position");
            if (position != null)
            {
                string[] xy = position.Value.Split(',');
                // A value without a comma throws IndexOutOfRangeException, and a non-number throws
                // FormatException.
                device.LocationHint = new Point(int.Parse(xy[0]), int.Parse(xy[1]));
            }
        }

        /// <summary>
        /// After a venue is read: the racks' bandpass types first, then the arrays' and stacks' connections to them.
        /// </summary>
        partial void SetupContainers()
        {
            List<ContainerCollection> containers = NodeCollectionManager.Instance.GetNodeCollectionList().OfType<ContainerCollection>().ToList();
            // Racks go first, because the arrays' and stacks' associations rely on the rack
            // bandpass types set here.
            containers.OfType<Rack>().ToList().ForEach(rack => rack.SetupAssociations());
            containers.Where(container => !(container is Rack)).ToList().ForEach(container => container.SetupAssociations());
        }
    }
}
