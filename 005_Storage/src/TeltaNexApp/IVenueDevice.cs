using System;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// A device of the venue: a HiQnet Node or a PassiveDevice.
    /// </summary>
    public interface IVenueDevice : IVenueItem, IDisposable
    {
        string ClassName { get; }

        string ProductName { get; }

        void VenueDataChanged();
    }
}
