namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// One action of a venue recall: recall a local preset (by name or number) on a virtual device.
    /// </summary>
    public class VenueAction
    {
        public bool _lrIsString;
        public string _localRecallString;
        public ushort _localRecallUWord;
        public byte _vdIndex;
        public byte _action;

        public VenueAction(string localRecall, byte vdIndex, byte action)
        {
            _lrIsString = true;
            _localRecallString = localRecall;
            _vdIndex = vdIndex;
            _action = action;
        }

        public VenueAction(ushort localRecall, byte vdIndex, byte action)
        {
            _localRecallUWord = localRecall;
            _vdIndex = vdIndex;
            _action = action;
        }
    }
}
