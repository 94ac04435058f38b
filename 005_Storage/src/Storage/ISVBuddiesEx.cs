using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Interface for object that provides Compound Buddy Data Accessors
    /// in it's Xml Stream
    /// </summary>
    public interface ISVBuddiesEx : ISVBuddiesBase
    {
        #region Interface Properties

        /// <summary>
        /// Gets the node addresses and variable IDs of the objects this object shares variable buddying with
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        BuddyInfo[] MySVBuddiesEx { get; }
        #endregion
    }
}
