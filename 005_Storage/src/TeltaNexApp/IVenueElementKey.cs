using System;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The key that finds a venue element: the element's type and the value that tells it apart. Keys are equal
    /// by value (NodeCollectionManager's flat dictionary of devices looks them up with new keys).
    /// </summary>
    public interface IVenueElementKey : IEquatable<IVenueElementKey>
    {
        Type VenueElementType { get; }

        object Value { get; }
    }
}
