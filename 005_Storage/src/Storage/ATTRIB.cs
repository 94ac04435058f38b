using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The node-manager attributes that hold a device's venue data, as Node sends them: the three every
    /// venue-data device keeps and the two of venue data V3 (the same IDs NodeManager asks for as
    /// ChannelContrainers, ContainerId, ContainerPosition, ContainerType, ContainerGuid).
    /// </summary>
    public static class ATTRIB
    {
        /// <summary>
        /// The values are const, so every caller takes a copy at build time. A caller in another
        /// assembly keeps the old number until it is rebuilt.
        /// </summary>
        public const ushort eVenueDataParentName = (ushort)eNmAttributes.VenueData;
        /// <summary>
        /// Name pairs with ContainerId, Priority with ContainerPosition, Location with
        /// ContainerType and PlusGroup with ContainerGUID, in that order.
        /// </summary>
        public const ushort eVenueDataName = (ushort)eNmAttributes.ContainerId;
        public const ushort eVenueDataPriority = (ushort)eNmAttributes.ContainerPosition;
        public const ushort eVenueDataLocation = (ushort)eNmAttributes.ContainerType;
        public const ushort eVenueDataPlusGroup = (ushort)eNmAttributes.ContainerGUID;
    }
}
