namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Only ContainerType can be set. Every other member is read-only.
    /// </summary>
    public interface IDeviceInfo
    {
        #region Properties

        /// <summary>
        /// Gets the device category.
        /// </summary>
        DeviceCategory Category { get; }

        /// <summary>
        /// Gets or sets the container type.
        /// </summary>
        DeviceContainerType ContainerType { get; set; }
        /// <summary>
        /// Gets whether the product is a rack type.
        /// </summary>
        bool IsRackType { get; }

        int NumberOfChannels { get; }

        /// <summary>
        /// Rack sizes are doubles, so a fraction of a unit, such as 0.5, can be stored.
        /// </summary>
        double RackWidthUnits { get; }

        double RackHeightUnits { get; }

        bool AllowsNameChange { get; }

        bool HasAvb { get; }

        bool HasAvbPool {get;}

        bool HasScheduler { get; }

        bool HasMediaPlayer { get; }

        bool IsUsb { get; }

        string Brand { get; }
        string Family { get; }
        string Model { get; }

        #endregion Properties

    } // end interface
} // end namespace Storage.Interfaces
