namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Data delegate for when venue data changes
    /// </summary>
    /// <param name="nodeAddress"></param>
    /// <param name="venueData"></param>
    public delegate void VenueDataChangedHandler(ushort nodeAddress, VenueData venueData);
}

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Interface for objects that have Venue Data
    /// </summary>
    public interface IHaveVenueData
    {
        /// <summary>
        /// Gets the Venue Data object
        /// </summary>
        VenueData VenueData { get; }
    }
}
