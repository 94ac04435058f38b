using System.Drawing;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// What the venue view needs to place an item: where it sits, how big it is and its key.
    /// </summary>
    public interface ISimpleVenueItem
    {
        Point LocationHint { get; set; }

        int ItemWidth { get; }

        int ItemHeight { get; }

        IVenueElementKey Key { get; }
    }
}
