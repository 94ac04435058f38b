/*
 * Lists rack configurations, with display text taken from Description attributes.
 */
using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Rack configurations
    /// </summary>
    public enum RackConfig
    {
        [Description("VRack")]
        VRack = 0,
        [Description("2 Amps")]
        Two = 1,
        [Description("3 Amps")]
        Three = 2,
        /// <summary>
        /// Values are positions, not amp counts: Four has value 3 and shows as 4 Amps.
        /// </summary>
        [Description("4 Amps")]
        Four = 3,
        [Description("6 Amps")]
        Six = 4,
        [Description("8 Amps")]
        Eight = 5,
        [Browsable(false)]
        None = 6
    }
}
