using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// XML helpers of the venue and product files: images as base64 text, and the device addresses of a venue stream.
    /// </summary>
    public static class TeltaNexXmlUtils
    {
        public static string Base64StringFromImage(Image image)
        {
            if (image == null)
                return string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static Image ImageFromBase64String(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(text)))
            {
                return new Bitmap(Image.FromStream(ms));
            }
        }

        /// <summary>
        /// The Address attributes of the &lt;Node&gt; elements of a venue; the stream is read from its start and left there.
        /// </summary>
        public static List<ushort> GetNodeAddressesFromStream(Stream stream)
        {
            List<ushort> addresses = new List<ushort>();
            stream.Position = 0;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CloseInput = false;
            using (XmlReader r = XmlReader.Create(stream, settings))
            {
                while (r.Read())
                {
                    if (r.NodeType == XmlNodeType.Element && r.Name == "Node")
                    {
                        string address = r.GetAttribute("Address");
                        ushort a;
                        if (address != null && ushort.TryParse(address, out a) && !addresses.Contains(a))
                            addresses.Add(a);
                    }
                }
            }
            stream.Position = 0;
            return addresses;
        }
    }
}
