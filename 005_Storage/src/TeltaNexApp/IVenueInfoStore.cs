using System;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The venue's store of IVenueInfo, looked up by GUID.
    /// </summary>
    public interface IVenueInfoStore
    {
        int Count { get; }

        bool ContainsInfo(Guid id);

        IVenueInfo GetVenueInfo(Guid id);

        void AddVenueInfo(Guid id, IVenueInfo newData);

        void RemoveVenueInfo(Guid id);

        void Clear();
    }
}
