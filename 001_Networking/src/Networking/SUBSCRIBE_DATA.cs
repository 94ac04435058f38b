namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// One state variable subscription: who subscribes, to which state variable, into which, how often.
    /// </summary>
    public struct SUBSCRIBE_DATA
    {
        public IQNetAddress SubscriberAddr;
        public ushort SubscriberID;
        public ushort SubscribeeID;
        public ushort Rate;
    }
}
