using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Interface for an object that provides Singular Buddy Data Accessors
    /// in it's Xml Stream
    /// </summary>
    public interface ISVBuddiesBase
    {
        #region Interface Properties

        /// <summary>
        /// Gets the group membership for this object
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        BuddyProcessingGroups MyBuddyGroup { get; }

        /// <summary>
        /// Gets the buddy type for this object
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        BuddyType MyBuddyType { get; }
        #endregion
    }
}
