/*
 * Every stream exposes its reservation flag, SDP and stream keys and XML writing; Stream
 * implements it abstractly.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System.Xml;
    using TELTANEX.VALRIBEX.TeltaNexApp;

    /// <summary>
    /// HiQ Avb Stream Interface
    /// </summary>
    public interface IStream
    {
        bool IsReserved { get;  }
        string SdpKey { get; }
        string StreamKey { get; }
        void WriteXmlTo(XmlWriter w, bool configToDevice);
    }
}
