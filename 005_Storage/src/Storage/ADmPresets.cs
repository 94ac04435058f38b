/*
 * Holds process-wide service objects in static slots: one each for panel presets, venue preset
 * recall, device presets and momentary presets, plus two separate providers of one shared data
 * interface for custom panels and room panels. Every slot starts null, and each getter returns
 * whatever was last assigned, so a slot must be set before callers use it. The address comparer,
 * for example, calls DevicePreset directly and would hit a null reference if that slot had never
 * been set.
 */
using TELTANEX.VALRIBEX.Storage.Interfaces;


namespace TELTANEX.VALRIBEX.Storage
{
    public class Presets
    {
        private static IPanelPreset _panelPreset = null;
        public static IPanelPreset PanelPreset
        {
            get
            {
                return _panelPreset;
            }
            set
            {
                _panelPreset = value;
            }
        }

        private static IVenuePresetRecall _venuePresetRecall = null;
        public static IVenuePresetRecall VenuePresetRecall
        {
            get
            {
                return _venuePresetRecall;
            }
            set
            {
                _venuePresetRecall = value;
            }
        }

        private static IDevicePreset _devicePreset = null;
        public static IDevicePreset DevicePreset
        {
            get
            {
                return _devicePreset;
            }
            set
            {
                _devicePreset = value;
            }
        }

        private static IProvideCCPData _customPanelHelper = null;
        public static IProvideCCPData CustomPanels
        {
            get
            {
                return _customPanelHelper;
            }
            set
            {
                _customPanelHelper = value;
            }
        }

        /// <summary>
        /// This slot is kept apart from the custom panel slot even though both use the same
        /// interface, so assigning a provider to CustomPanels does not fill RoomPanels.
        /// </summary>
        private static IProvideCCPData _roomPanelHelper = null;
        public static IProvideCCPData RoomPanels
        {
            get
            {
                return _roomPanelHelper;
            }
            set
            {
                _roomPanelHelper = value;
            }
        }

        private static IMomentaryPreset _momentaryPreset = null;
        public static IMomentaryPreset MomentaryPreset
        {
            get
            {
                return _momentaryPreset;
            }
            set
            {
                _momentaryPreset = value;
            }
        }
    }
}
