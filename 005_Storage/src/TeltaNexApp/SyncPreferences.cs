namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The sync preferences, kept in the &lt;SyncPreferences&gt; element of Preferences.xml; by default the program asks.
    /// </summary>
    public class SyncPreferences : ISyncPreferences
    {
        public SyncPreferences()
        {
            DiscoveredDevice = new SyncChoices();
            FileLoad = new SyncChoices();
        }

        public SyncChoices DiscoveredDevice { get; set; }
        public SyncChoices FileLoad { get; set; }

        public void Copy(ISyncPreferences prefs)
        {
            Copy(prefs.DiscoveredDevice, DiscoveredDevice);
            Copy(prefs.FileLoad, FileLoad);
        }

        private static void Copy(SyncChoices from, SyncChoices to)
        {
            to.AlwaysAsk = from.AlwaysAsk;
            to.ReceiveSettings = from.ReceiveSettings;
            to.SendSettings = from.SendSettings;
            to.IncludePresets = from.IncludePresets;
        }
    }
}
