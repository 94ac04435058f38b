/*
 * Holds the shared constants for AVB streams, media clock master and PTP handling: stream state
 * enums, byte state codes for talker and listener streams, object class IDs, two sets of
 * zero-based state-variable IDs, the matching state-variable class IDs, and XML property labels
 * for stream data.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    /// <summary>
    /// Constants used by AVB streams, media clock and PTP handling.
    /// </summary>
    public class AvbConstants
    {
        /// <summary>
        /// It is static readonly rather than const, so other assemblies read its value at run time
        /// instead of copying it in at compile time.
        /// </summary>
        public static readonly string TALKER_SIGNAL_NAME_EMPTY = "<Non-Ethernet AVB Signal>";

        /// <summary>
        /// The values are set explicitly, so casting to or from int keeps GOOD at 0, WARNING at 1
        /// and BAD at 2.
        /// </summary>
        public enum StreamState
        {
            GOOD = 0,
            WARNING = 1,
            BAD = 2,
        }

        public enum MediaClockMasterState
        {
            NOT_CONFIGURED = 0,
            SLAVE = 1,
            PRIMARY_MASTER = 2,
            SECONDARY_MASTER = 3,
        }

        /// <summary>
        /// These are byte constants in a static class, not an enum, so they compare directly with
        /// raw byte values without a cast; 0 means not configured here and in TalkerStreamState.
        /// </summary>
        public static class ListenerStreamState
        {
            public const byte NOT_CONFIGURED = 0;
            public const byte WAITING_FOR_TALKERS = 1;
            public const byte MONITORING_RESERVATIONS = 2;
            public const byte FAILED = 3;
        }

        public static class TalkerStreamState
        {
            public const byte NOT_CONFIGURED = 0;
            public const byte NO_LISTENERS = 1;
            public const byte READY = 2;
            public const byte READY_FAILED = 3;
            public const byte FAILED = 4;
        }

        /// <summary>
        /// These run from 0 to 7, separate from the four-digit numbers in SV_CLASS_ID, so the two
        /// kinds of ID must not be mixed.
        /// </summary>
        public static class MCM_SV_ID
        {
            public const ushort GLOBAL_MEDIA_CLOCK_ID = 0;
            public const ushort CLOCK_RATE = 1;
            public const ushort PRIORITY = 2;
            public const ushort MASTER_ADDRESS = 3;
            public const ushort HOUSE_CLOCK_STREAM_ID = 4;
            public const ushort MEDIA_CLOCK_LOCKED = 5;
            public const ushort MEDIA_RESET = 6;
            public const ushort MEDIA_CLOCK_MASTER = 7;
        }

        /// <summary>
        /// The MCM and PTP_MANAGER IDs go with the MCM_SV_ID and PTP_SV_ID groups.
        /// </summary>
        public static class OBJECT_CLASS_ID
        {
            public const ushort MCM = 239;
            public const ushort PTP_MANAGER = 234;
        }

        /// <summary>
        /// This group also starts again at 0, so PTP_SV_ID.IS_PEER_AVB_CAPABLE and
        /// MCM_SV_ID.GLOBAL_MEDIA_CLOCK_ID have the same value and only their context tells them
        /// apart.
        /// </summary>
        public static class PTP_SV_ID
        {
            public const ushort IS_PEER_AVB_CAPABLE = 0;
            public const ushort IS_GRAND_MASTER = 1;
            public const ushort GRAND_MASTER_ID = 2;
            public const ushort PTP_LOCKED = 3;
            public const ushort PATH_DELAY = 4;
            public const ushort PRIORITY_1 = 5;
            public const ushort PRIORITY_2 = 6;
            public const ushort SYNC_RATE = 7;
        }

        public static class STREAM_PROPERTY_LABELS
        {
            public const string STREAM_ID = "StreamId";
            public const string NAME = "Name";
            public const string SLOT_MAP_SIGNAL_NAMES = "SlotMapSignalNames";
            public const string SLOT_MAP = "SlotMap";
        }

        /// <summary>
        /// These are not listed in numeric order (1077 comes before 1075, and 1073 comes after
        /// 1084), so look them up by name rather than by position.
        /// </summary>
        public static class SV_CLASS_ID
        {
            public const ushort MCM_GLOBAL_MEDIA_CLOCK = 1070;
            public const ushort MEDIA_CLOCK_RATE = 1071;
            public const ushort MEDIA_CLOCK_PRIORITY = 1072;
            public const ushort IS_MEDIACLOCKMASTER = 1077;
            public const ushort IS_MEDIACLOCKLOCKED = 1075;
            public const ushort IS_PEERAVBCAPABLE = 1080;
            public const ushort IS_GRANDMASTER = 1081;
            public const ushort IS_PTPLOCKED = 1083;
            public const ushort PATH_DELAY = 1084;
            public const ushort MEDIA_CLOCK_MASTER_ADDRESS = 1073;
            public const ushort PTP_PRIORITY1 = 1085;
            public const ushort PTP_PRIORITY2 = 1086;
            public const ushort SYNC_RATE = 1087;
        }
    }
}
