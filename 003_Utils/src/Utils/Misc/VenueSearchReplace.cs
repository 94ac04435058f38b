using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace TELTANEX.VALRIBEX.Utils.ImportExport
{
    /// <summary>
    /// Patterns and rewrites applied to venue files line by line.
    /// </summary>
    public static class VenueSearchReplace
    {
        // The device passwords a NodeManager writes: UserPasswordA..D and AdminPassword.
        public static string UserPasswords = "<(UserPassword[A-D]|AdminPassword)\\s+Len=";

        /// <summary>
        /// A copy of a venue whose devices have new addresses: the Address of each &lt;Node&gt; and every AddressNode
        /// (panel presets) that the map names are rewritten; others stay.
        /// </summary>
        public static MemoryStream ReaddressVenue(MemoryStream venueStream, Dictionary<ushort, ushort> oldAddressToNew)
        {
            venueStream.Position = 0;
            XDocument doc = XDocument.Load(venueStream);
            foreach (XElement e in doc.Descendants())
            {
                XAttribute a = e.Name.LocalName == "Node" ? e.Attribute("Address") : null;
                Readdress(a, oldAddressToNew);
                Readdress(e.Attribute("AddressNode"), oldAddressToNew);
            }
            MemoryStream result = new MemoryStream();
            doc.Save(result);
            result.Position = 0;
            return result;
        }

        private static void Readdress(XAttribute a, Dictionary<ushort, ushort> oldAddressToNew)
        {
            ushort old;
            if (a != null && ushort.TryParse(a.Value, out old) && oldAddressToNew.ContainsKey(old))
                a.Value = oldAddressToNew[old].ToString();
        }
    }
}
