using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Interface for object that provides Singular Buddy Data Accessors
    /// in it's Xml Stream
    /// </summary>
    public interface ISVBuddies : ISVBuddiesBase
    {
        #region Interface Properties

        /// <summary>
        /// Gets the node addresses of the objects this object shares variable buddying with
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        int[] MySVBuddies { get; }
        #endregion
    }
}
