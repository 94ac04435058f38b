namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// Raised by a venue item when it moves to another parent; oldKey is the key of the parent it left.
    /// </summary>
    public delegate void ParentChangedHandler(IVenueItem sender, IVenueElementKey oldKey);
}
