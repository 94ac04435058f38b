namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// An element of the venue that is not itself a venue item (the AVB talker and listener streams); no member of it is used.
    /// </summary>
    public interface IVenueElement
    {
    }
}
