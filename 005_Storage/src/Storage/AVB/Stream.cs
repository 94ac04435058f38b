namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System.Xml;
    using TELTANEX.VALRIBEX.Storage;
    using TELTANEX.VALRIBEX.TeltaNexApp;

    /// <summary>
    /// HiQ Stream base class
    /// </summary>
    public abstract partial class Stream : IStream
    {
        /// <summary>
        /// Gets the Device this Stream belongs to.
        /// </summary>
        protected Device Device
        {
            get { return (this.Parent as Device); }
        }

        /// <summary>
        /// Gets whether this Stream is reserved.
        /// </summary>
        public abstract bool IsReserved { get; }

        public abstract string SdpKey { get; }
        public abstract string StreamKey { get; }

        public abstract void WriteXmlTo(XmlWriter w, bool configToDevice);

		public static Stream CreateStream(XmlElement streamElement, bool isTalker, byte[] metadataContent = null)
        {
            return isTalker ? new Stream.Talker(streamElement, metadataContent) : (Stream)new Stream.Listener(streamElement);
        }
    }
}
