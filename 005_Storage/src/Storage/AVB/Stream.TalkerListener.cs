namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System.Xml;

    /// <summary>
    /// The other half of Stream: the device it belongs to, and its two kinds, a talker (sends, with its metadata)
    /// and a listener (receives), each made from the XML element that describes it and written back to XML.
    /// The element's attributes IsReserved, SdpKey and StreamKey give the properties of those names.
    /// </summary>
    public abstract partial class Stream
    {
        private readonly XmlElement _element;

        protected Stream(XmlElement streamElement)
        {
            _element = streamElement;
        }

        /// <summary>
        /// Gets or sets the device this Stream belongs to.
        /// </summary>
        public object Parent { get; set; }

        protected string Attribute(string name)
        {
            return _element.GetAttribute(name);
        }

        protected void WriteElementTo(XmlWriter w, byte[] metadataContent)
        {
            w.WriteStartElement(_element.Name);
            foreach (XmlAttribute a in _element.Attributes)
                w.WriteAttributeString(a.Name, a.Value);
            _element.WriteContentTo(w);
            if (metadataContent != null)
            {
                w.WriteStartElement("Metadata");
                w.WriteBase64(metadataContent, 0, metadataContent.Length);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        public class Talker : Stream
        {
            private readonly byte[] _metadataContent;

            public Talker(XmlElement streamElement, byte[] metadataContent) : base(streamElement)
            {
                _metadataContent = metadataContent;
            }

            public override bool IsReserved { get { return Attribute("IsReserved") == "true"; } }
            public override string SdpKey { get { return Attribute("SdpKey"); } }
            public override string StreamKey { get { return Attribute("StreamKey"); } }

            public override void WriteXmlTo(XmlWriter w, bool configToDevice)
            {
                WriteElementTo(w, _metadataContent);
            }
        }

        public class Listener : Stream
        {
            public Listener(XmlElement streamElement) : base(streamElement)
            {
            }

            public override bool IsReserved { get { return Attribute("IsReserved") == "true"; } }
            public override string SdpKey { get { return Attribute("SdpKey"); } }
            public override string StreamKey { get { return Attribute("StreamKey"); } }

            public override void WriteXmlTo(XmlWriter w, bool configToDevice)
            {
                WriteElementTo(w, null);
            }
        }
    }
}
