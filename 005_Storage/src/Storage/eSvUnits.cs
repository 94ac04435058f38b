using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// This enumeration type enumerates the different units that are available for
    /// displaying in a meter object.
    /// </summary>
    ///
    /// NOTE: this enumeration persistently defines the types to enable bit type checking
    [Flags]
    public enum eSvUnits : uint
    {
        /// <summary>
        /// No units
        /// </summary>
        none = 0,

        /// <summary>
        /// dB units
        /// </summary>
        dB = 0x00000001,

        /// <summary>
        /// dBO units
        /// </summary>
        dBO = 0x00000002,

        /// <summary>
        /// dBs units
        /// </summary>
        dBs = 0x00000004,

        /// <summary>
        /// dBu units
        /// </summary>
        dBu = 0x00000008,

        /// <summary>
        /// dBm units
        /// </summary>
        dBm = 0x00000010,

        /// <summary>
        /// dBv units
        /// </summary>
        dBv= 0x00000020,

        /// <summary>
        /// dBFS units
        /// </summary>
        dBFS = 0x00000040,

        /// <summary>
        /// dBSPL units
        /// </summary>
        dBSPL = 0x00000080,

        /// <summary>
        /// ft units
        /// </summary>
        ft = 0x00000200,

        /// <summary>
        /// Hz units
        /// </summary>
        Hz = 0x00000100,

        /// <summary>
        /// m units
        /// </summary>
        m = 0x00000400,

        /// <summary>
        /// oct units
        /// </summary>
        oct = 0x00000800,

        /// <summary>
        /// s units
        /// </summary>
        s = 0x00001000,

        /// <summary>
        /// W units
        /// </summary>
        W = 0x00002000,

        /// <summary>
        /// A units
        /// </summary>
        A = 0x00004000,

        /// <summary>
        /// V units
        /// </summary>
        V = 0x00008000,

        /// <summary>
        /// lx units
        /// </summary>
        lx = 0x00010000,

        /// <summary>
        /// cd units
        /// </summary>
        cd = 0x00020000,

        /// <summary>
        /// K units
        /// </summary>
        K = 0x00040000,

        /// <summary>
        /// F units
        /// </summary>
        F = 0x00080000,

        /// <summary>
        /// C units
        /// </summary>
        C = 0x00100000
    }
}
