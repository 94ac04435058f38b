using System.IO;
using System.Xml.Serialization;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The program's preferences: Preferences.xml's root (IPreferences, handed to the library and passed through),
    /// holding the network and sync preferences the device tree reads beside the event log's &lt;LogPrefs&gt;.
    /// </summary>
    public class Preferences : IPreferences
    {
        public Preferences()
        {
            Network = new NetworkPreferences();
            Sync = new SyncPreferences();
        }

        [XmlElement("NetworkPreferences")]
        public NetworkPreferences Network { get; set; }

        [XmlElement("SyncPreferences")]
        public SyncPreferences Sync { get; set; }

        /// <summary>
        /// The preferences in a Preferences.xml file; the defaults where the file or an element is missing.
        /// </summary>
        public static Preferences Load(string path)
        {
            if (!File.Exists(path))
                return new Preferences();
            using (FileStream s = File.OpenRead(path))
            {
                Preferences p = (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(s);
                if (p.Network == null)
                    p.Network = new NetworkPreferences();
                if (p.Sync == null)
                    p.Sync = new SyncPreferences();
                return p;
            }
        }
    }
}
