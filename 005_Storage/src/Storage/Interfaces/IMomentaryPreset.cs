using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Stores and recalls a momentary preset of a device
    /// </summary>
    public interface IMomentaryPreset
    {
        /// <summary>
        /// Store and Recall are both keyed by node address. Recall acts on what Store kept for that
        /// same address.
        /// </summary>
        void Store(ushort address);
        void Recall(ushort address);
    }

    /// <summary>
    /// Sorts the nodes of an array device
    /// </summary>
    public interface ISortableArrayDevice
    {
        /// <summary>
        /// Returns nothing, so the sort must happen in place on the list passed in.
        /// </summary>
        void Sort(List<Node> nodes);
    }
}
