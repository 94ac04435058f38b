/*
 * Byte-backed action kinds Scene, Snapshot and Preset, with fixed values 2 to 4.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    public enum eAction : byte
    {
        Scene = 2,
        Snapshot = 3,
        Preset = 4,
    }
}
