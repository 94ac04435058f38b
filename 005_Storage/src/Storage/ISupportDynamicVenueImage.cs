using System;
using System.Drawing;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// ImageChangedEvent occurs whenever the Image is updated 
    /// on the implementing object
    /// </summary>
    /// <param name="img">The current image</param>
    public delegate void ImageChangedEvent(Image img);
    
    /// <summary>
    /// The implementing object supports a customized representation
    /// as an image in the Venue Image.
    /// </summary>
    public interface ISupportDynamicVenueImage
    {
        /// <summary>
        /// Notifies listeners that the image display for this object
        /// has changed
        /// </summary>
        event ImageChangedEvent VenueImageChanged;

        /// <summary>
        /// Gets the Unique Key that the venue display component uses
        /// to identify the object in its Image ListEx Object
        /// </summary>
        string UniqueImageKey { get; }
    }
}
