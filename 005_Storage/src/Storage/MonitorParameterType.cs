namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Identifies the monitored parameters of a device
    /// </summary>
    public enum MonitorParameterType
    {
        /// <summary>
        /// Every value is explicit, so reordering members does not change the numbers used.
        /// </summary>
        InputClip = 0,
        InputMeter = 1,
        TempLed = 2,
        LimitLed = 3,
        LoadLed = 4,
        ReadyLed = 5,
        OutputClip = 6,
        OutputMeter = 7,
        OutputPeakMeter = 8,
        OutputLevel = 9,
        OutputMute = 10,
        AC = 11
    }

    /// <summary>
    /// Identifies object types
    /// </summary>
    public enum ObjectTypes
    {
        /// <summary>
        /// There is no member for 0, so default(ObjectTypes) matches no named value.
        /// </summary>
        EqFilter = 1,
        Monitor = 2
    }
}
