using System.Drawing;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// An item of the venue tree: a group (NodeCollection) or a device (Node, PassiveDevice).
    /// </summary>
    public interface IVenueItem : ISimpleVenueItem
    {
        string Name { get; set; }

        string Path { get; }

        string ParentPath { get; }

        string FolderPath { get; }

        IVenueItem Parent { get; set; }

        event ParentChangedHandler ParentChanged;

        void SetParentBackDoor(IVenueItem parent);

        Image ItemImage { get; }
    }
}
