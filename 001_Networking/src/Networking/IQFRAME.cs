namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// One HiQnet message: its header and payload. Setting the payload keeps the header's lengths in step.
    /// </summary>
    public class IQFRAME
    {
        private IQNetHeader _header = new IQNetHeader();
        private byte[] _payload;
        public bool doNotRoute;

        public IQFRAME()
        {
        }

        public IQFRAME(IQFRAME frame)
        {
            _header = new IQNetHeader(frame.Header);
            _payload = (frame.Payload == null) ? null : (byte[])frame.Payload.Clone();
            doNotRoute = frame.doNotRoute;
        }

        public IQNetHeader Header
        {
            get { return _header; }
            set { _header = value; }
        }

        public byte[] Payload
        {
            get { return _payload; }
            set
            {
                _payload = value;
                _header.PayloadLen = (value == null) ? 0 : (uint)value.Length;
            }
        }
    }
}
