using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// A media channel of a device
    /// </summary>
    public interface IMediaChannel
    {
        string Name { get; }
        int ChannelId { get; }
    }

    /// <summary>
    /// Implemented by devices that have media channels
    /// </summary>
    public interface IMediaChannels
    {
        /// <summary>
        /// Declared as List rather than IEnumerable, so the caller receives a list it can modify.
        /// </summary>
        List<IMediaChannel> MediaChannels { get; }
    }
}
