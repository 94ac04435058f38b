/*
 * Holds one bandpass's circuit id, index, type and composite Guid, plus an optional link to
 * another bandpass given by index, circuit id and container path, and converts it to and from an
 * XML element. FromXml reads the child elements that ToXml writes. The link is written and read
 * back only as a complete set of three elements, so a round trip keeps a link only when
 * HasAssociation is true.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using System;
    using System.Xml.Linq;

    public class BandpassCopy
    {
        /// <summary>
        /// Fills the association with -1, -1 and an empty path, which makes HasAssociation false.
        /// </summary>
        public BandpassCopy(int circuitId, int index, string type, Guid compositeGuid)
            : this(circuitId, index, type, -1, -1, string.Empty, compositeGuid)
        {
        }

        public BandpassCopy(int circuitId, int index, string type, int associatedIndex, int associatedCircuitId, string associatedContainerPath,
            Guid compositeGuid)
        {
            this.AssociatedBandpassIndex = associatedIndex;
            this.AssociatedCircuitId = associatedCircuitId;
            this.AssociatedContainerPath = associatedContainerPath;
            this.CircuitId = circuitId;
            this.Index = index;
            this.Type = type;
            this.CompositeGuid = compositeGuid;
        }

        public int AssociatedBandpassIndex { get; private set; }

        public int AssociatedCircuitId { get; private set; }

        public string AssociatedContainerPath { get; private set; }

        public int CircuitId { get; private set; }

        /// <summary>
        /// Only the associated index is checked, and -1 is the value meaning no link; the
        /// associated circuit id and path are not consulted.
        /// </summary>
        public bool HasAssociation
        {
            get
            {
                return this.AssociatedBandpassIndex != -1;
            }
        }

        public int Index { get; private set; }

        public string Type { get; private set; }

        public Guid CompositeGuid { get; private set; }

        public static BandpassCopy FromXml(XElement element)
        {
            XElement index = element.Element("Index");
            XElement circuitId = element.Element("CircuitId");
            XElement type = element.Element("Type");
            XElement compositeGuid = element.Element("CompositeGuid");
            // Without a CompositeGuid element a fresh Guid is made, so parsing the same element
            // twice gives two different Guids; a present but malformed value makes the Guid
            // constructor throw.
            Guid guid = compositeGuid == null ? Guid.NewGuid() : new Guid(compositeGuid.Value);

            // Index, CircuitId and Type are required; if any is missing the method returns null
            // instead of throwing, while a non-numeric Index or CircuitId makes int.Parse throw.
            if (index != null && circuitId != null && type != null)
            {
                XElement associatedIndex = element.Element("AssociatedBandpassIndex");
                XElement associatedCircuitId = element.Element("AssociatedCircuitId");
                XElement associatedContainerPath = element.Element("AssociatedContainerPath");

                // The link is kept only when all three association elements exist; with one or two
                // present they are ignored and the copy has no association.
                if (associatedIndex != null && associatedCircuitId != null && associatedContainerPath != null)
                {
                    return new BandpassCopy(int.Parse(circuitId.Value), int.Parse(index.Value), type.Value,
                        int.Parse(associatedIndex.Value), int.Parse(associatedCircuitId.Value), associatedContainerPath.Value,
                        guid);
                }

                return new BandpassCopy(int.Parse(circuitId.Value), int.Parse(index.Value), type.Value, guid);
            }

            return null;
        }

        public XElement ToXml()
        {
            XElement element = new XElement("BandpassCopy");
            element.Add(new XElement("Index", this.Index.ToString()));
            element.Add(new XElement("CircuitId", this.CircuitId.ToString()));
            element.Add(new XElement("Type", this.Type));
            element.Add(new XElement("CompositeGuid", this.CompositeGuid.ToString()));

            if (this.HasAssociation)
            {
                element.Add(new XElement("AssociatedBandpassIndex", this.AssociatedBandpassIndex.ToString()));
                element.Add(new XElement("AssociatedCircuitId", this.AssociatedCircuitId.ToString()));
                element.Add(new XElement("AssociatedContainerPath", this.AssociatedContainerPath));
            }

            return element;
        }
    }
}
