namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// One venue recall of a device's venue table and the actions it runs.
    /// </summary>
    public class VenueMapping
    {
        public ushort _venueRecall;
        public VenueAction[] _actions;
        public bool _asString;

        public VenueMapping(ushort venueRecall, VenueAction[] actions, bool asString)
        {
            _venueRecall = venueRecall;
            _actions = actions;
            _asString = asString;
        }
    }
}
