namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// One sync case of ISyncPreferences: ask each time, or receive from / send to the device (with or without presets).
    /// </summary>
    public class SyncChoices
    {
        public SyncChoices()
        {
            AlwaysAsk = true;
        }

        public bool AlwaysAsk { get; set; }
        public bool ReceiveSettings { get; set; }
        public bool SendSettings { get; set; }
        public bool IncludePresets { get; set; }
    }
}
