using System;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The key that finds a venue element: the element's type and the value that tells it apart.
    /// </summary>
    public interface IVenueElementKey
    {
        Type VenueElementType { get; }

        object Value { get; }
    }
}
