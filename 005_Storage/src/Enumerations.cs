/*
 * Declares value enums shared across storage: address direction, bandpass channel types,
 * processing groups and parameter kinds, circuit modes, container actions and layouts, and device
 * kinds. Some members carry Description attributes with display text such as "L1 + L2", and one
 * carries Browsable(false).
 */
using System;
using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// None is 0, so a new field of this type starts as None.
    /// </summary>
    public enum AddressDirection
    {
        None,
        Ascending,
        Descending
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order, so default(BandpassChannelTypes) is H and
    /// None is 11. Inserting a member shifts every later value.
    /// </summary>
    public enum BandpassChannelTypes
    {
        H,
        M,
        L1,
        L2,
        [Description("L1 + L2")]
        L1L2,
        S1,
        S2,
        [Description("S1 + S2")]
        S1S2,
        [Description("LO/MH")]
        LOMH,
        [Description("2W HI")]
        HI,
        [Description("2W LO")]
        LO,
        None
    }

    public enum BuddyProcessingGroups
    {
        Compressor,
        Limiter,
        Gate,
        PEQ,
        Bandpass,
        AGC,
        AFS,
        DeEsser,
        Notch,
        GEQ,
        FIR,
        /// <summary>
        /// Placed at int.MaxValue, so it stays clear of the 0 to 10 range of the other groups and
        /// of any appended ones.
        /// </summary>
        None = int.MaxValue
    }

    public enum BuddyType
    {
        ChannelActive,
        Active,
        Frequency,
        Q,
        Slope,
        FilterType,
        HighPassFreq,
        HighPassFreqActive,
        LowPassFreq,
        LowPassFreqActive,
        HighPassEnable,
        LowPassEnable,
        HighPassSlope,
        LowPassSlope,
        Threshold,
        Ratio,
        Gain,
        Knee,
        Target,
        Window,
        Range,
        LowThreshold,
        LimiterThreshold,
        LimiterAttack,
        LimiterRelease,
        PeakStopPlus,
        Overshoot,
        AutoMode,
        Attack,
        Hold,
        Release,
        Phase,
        Polarity,
        Amount,
        IdleGain,
        ReturnTo,
        GainReductionMeter,
        SignalMeter,
        ThresholdMeter,
        BandpassGain,
        Latency48,
        FIRHighpassFreq,
        FIRLowpassFreq,
        FIRHighpassType,
        FIRLowpassType,
        FIRHighpassFilterFamily,
        FIRLowpassFilterFamily
    }

    public enum CircuitModes
    {
        Economy,
        Nominal,
        [Description("High Performance")]
        HighPerformance,
        /// <summary>
        /// Browsable(false) is the System.ComponentModel marker that hides a member from browsing
        /// user interfaces such as property grids.
        /// </summary>
        [Browsable(false)]
        None
    }

    public enum ContainerAction
    {
        ItemMoved,
        PropertyChanged,
        SpaceCountChanged,
        Undo
    }

    public enum ContainerDimensionality
    {
        ONE,
        TWO
    }

    public enum CustomDeviceType
    {
        None,
        Non_hiqnet,
        Composite
    }

    public enum DeviceCategory
    {
        Unknown,
        Amplifier,
        LineArray,
        Loudspeaker,
        Processor,
        WMS,
        Controller,
        [Description("I/O Device")]
        IO,
        Custom,
        Bridge
    }

    public enum DeviceContainerType
    {
        None,
        Rack,
        Array,
        GroundStack,
        Cluster,
        VRack
    }
}
