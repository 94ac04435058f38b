namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// One entry of a talker's signal map (ITalker.SignalMap); no member of it is used.
    /// </summary>
    public class SlotMapEntry
    {
    }
}
