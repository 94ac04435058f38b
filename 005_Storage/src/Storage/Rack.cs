using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// An equipment rack of the venue: one column of rack spaces holding devices at their positions.
    /// A rack whose product is "VRack" is the virtual rack of a device group (ContainerType VRack).
    /// Written to the venue as a Group of Type "Rack".
    /// </summary>
    public class Rack : ContainerCollection
    {
        public static readonly int MAX_SPACES = 100;

        public static readonly ushort DefaultSpaces = 8;

        private readonly Dictionary<ushort, RackCircuit> _circuits = new Dictionary<ushort, RackCircuit>();

        public Rack() : this("")
        { }

        public Rack(string name) : base(name)
        {
            _guid = Guid.NewGuid();
            SetNumSpaces(0, DefaultSpaces);
        }

        public Guid ContainerGuid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public override DeviceContainerType ContainerType
        {
            get { return ProductName == "VRack" ? DeviceContainerType.VRack : DeviceContainerType.Rack; }
        }

        public override List<BandpassCopy> CopiedCircuitInfo { get; set; }

        public override ushort FirstOpenPosition(ushort column)
        {
            for (ushort y = 1; y <= GetNumSpaces(column); y++)
            {
                if (IsPositionAvailable(new Point(column, y)))
                    return y;
            }
            return (ushort)(GetNumSpaces(column) + 1);
        }

        public override Point GetNearestInsertionPosition(Point position)
        {
            return new Point(0, Math.Max(1, Math.Min(position.Y, GetNumSpaces(0) + 1)));
        }

        public override bool RepositionDevice(IVenueItem vItem, Point newPosition)
        {
            if (!IsPositionAvailable(newPosition))
                return false;
            SetContainerPosition(vItem, newPosition);
            return true;
        }

        public override void RepositionDeviceAfterUndo(IVenueItem vItem, Point newPosition)
        {
            SetContainerPosition(vItem, newPosition);
        }

        public override void CopyCircuitInfo()
        {
            List<BandpassCopy> copiedInfo = new List<BandpassCopy>();
            foreach (RackCircuit c in _circuits.Values)
                copiedInfo.AddRange(c.CopyChannels());
            CopiedCircuitInfo = copiedInfo;
        }

        public override ICircuit GetCircuitById(int id)
        {
            foreach (RackCircuit c in _circuits.Values)
            {
                if (c.Id == id)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Gives the bandpasses of the rack's devices back the types read from the venue (CircuitsInfo), so that the arrays'
        /// and ground stacks' SetupAssociations find their bandpasses of the same type.
        /// </summary>
        public override void SetupAssociations()
        {
            if (CopiedCircuitInfo == null)
                return;
            foreach (BandpassCopy copy in CopiedCircuitInfo)
            {
                Node node = NodeCollectionManager.Instance.GetNodeByAddress((ushort)copy.CircuitId);
                RackBandpass bandpass = node == null ? null : GetBandpass(node, copy.Index) as RackBandpass;
                if (bandpass != null)
                    bandpass.Reconfigure(bandpass.ChannelData, copy.Type);
            }
        }

        /// <summary>
        /// The bandpass at an index of the circuit that a device of this rack drives.
        /// </summary>
        public IBandpass GetBandpass(Node node, int index)
        {
            RackCircuit circuit;
            if (!_circuits.TryGetValue(node.Address, out circuit))
            {
                circuit = new RackCircuit(Path, node.Address, NodeCollectionManager.Instance.GetChannelData(node, eChannelType.Output));
                _circuits[node.Address] = circuit;
            }
            return circuit.GetBandpass(index);
        }

        protected override void AddUniqueXmlData(XElement element)
        {
            element.SetAttributeValue("Type", "Rack");
            element.SetAttributeValue("ID", ID);
            element.SetAttributeValue("ProductName", ProductName);
            element.SetAttributeValue("ContainerGuid", ContainerGuid.ToString());
            element.Add(new XElement("NumRows", GetNumSpaces(0)));
            CopyCircuitInfo();
            XElement bandpasses = new XElement("Bandpasses");
            CopiedCircuitInfo.ForEach(copy => bandpasses.Add(copy.ToXml()));
            element.Add(new XElement("CircuitsInfo", bandpasses));
        }

        public override void FromXml(XElement element)
        {
            XAttribute a = element.Attribute("ID");
            if (a != null)
                ID = Convert.ToUInt16(a.Value);
            a = element.Attribute("ProductName");
            if (a != null)
                ProductName = a.Value;
            a = element.Attribute("ContainerGuid");
            if (a != null)
                ContainerGuid = new Guid(a.Value);
            XElement rows = element.Element("NumRows");
            if (rows != null)
                SetNumSpaces(0, Convert.ToUInt16(rows.Value));
            CopiedCircuitInfo = new List<BandpassCopy>();
            XElement circuits = element.Element("CircuitsInfo");
            if (circuits != null)
            {
                foreach (XElement copy in circuits.Element("Bandpasses").Elements("BandpassCopy"))
                    CopiedCircuitInfo.Add(BandpassCopy.FromXml(copy));
            }
        }

        public override void Dispose()
        {
            foreach (RackCircuit c in _circuits.Values)
                c.Dispose();
            _circuits.Clear();
            base.Dispose();
        }
    }
}
