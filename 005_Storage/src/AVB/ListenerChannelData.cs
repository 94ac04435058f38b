using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    public class ListenerChannelData
    {
        public ListenerChannelData()
        {
        }

        public ListenerChannelData(IEthernetAVBChannel channel)
        {
            this.Channel = channel;
        }

        /// <summary>
        /// The channel that this data refers to
        /// </summary>
        public IEthernetAVBChannel Channel { get; set; }

    }
}
