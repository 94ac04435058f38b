namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The program's settings and services that library code reads; SAHelper.SetupTeltaNexApplication fills them.
    /// </summary>
    public static class TeltaNexApplication
    {
        public static FormTypes DeviceFormDisplayMode;
        public static FormTypes ControlFormDisplayMode;
        public static IPreferences Preferences;
        public static IDisplayPanel IDisplayPanel;
        public static ISystemFunctions SystemFunctions;
        public static ILaunchPanelFunctions LaunchPanelFunctions;
        public static IApplicationFeedback ApplicationFeedback;
        public static IKioskModeProperties KioskModeProperties;

        public static bool RunningStandaloneKioskMode;
        public static bool RunningTourManager;
        public static string HelpNameSpace = "SA_Help.chm";
    }
}
