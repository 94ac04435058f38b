namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// What to do when a device is discovered or a file is loaded while devices are online.
    /// </summary>
    public interface ISyncPreferences
    {
        SyncChoices DiscoveredDevice { get; }
        SyncChoices FileLoad { get; }
        void Copy(ISyncPreferences prefs);
    }
}
