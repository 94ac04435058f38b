namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// Data that a product keeps with the venue, stored in the VenueInfoStore under its GUID.
    /// </summary>
    public interface IVenueInfo
    {
    }
}
