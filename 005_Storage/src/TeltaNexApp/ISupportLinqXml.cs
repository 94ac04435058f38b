using System.Xml;
using System.Xml.Linq;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// A venue element that writes itself to XML and reads itself back.
    /// </summary>
    public interface ISupportLinqXml
    {
        XElement ToXml();

        void ToXml(XmlTextWriter w);

        void FromXml(XElement element);
    }
}
