namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The action of a HiQnet Store/Recall message (Parameters 0, Subscriptions 1, Scenes 2, Snapshots 3, Presets 4, Venue 5);
    /// RunVenue recalls a venue preset.
    /// </summary>
    public enum eNmAction : byte
    {
        /// <summary>
        /// Must stay 5, the Venue action of the Store/Recall message.
        /// </summary>
        RunVenue = 5
    }
}
