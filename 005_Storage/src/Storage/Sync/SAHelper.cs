/*
 * Keeps application-wide settings: SAHelper copies the host's app name and service interfaces into
 * static members of TeltaNexApplication and sets both form display modes to popup. RegistryAccess
 * reads and writes string values under the current user's Software, then COMPANY_NAME, then
 * ApplicationKey path. ApplicationKey is shared static state, so it must be set before either
 * registry call. The install and DLL directories both come from the executable's startup path.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Storage
{
    public class SAHelper {
        /// <summary>
        /// Only assigns statics, so call this before anything reads these TeltaNexApplication
        /// members; a second call replaces every value.
        /// </summary>
        public static void SetupTeltaNexApplication(string appName, IPreferences preferences, IDisplayPanel displayPanel, ISystemFunctions systemFunctions, ILaunchPanelFunctions launchPanelFunctions, IApplicationFeedback applicationFeedback, IKioskModeProperties kioskModeProperties)
        {
            TeltaNexStrings.APP_NAME = appName;
            TeltaNexApplication.DeviceFormDisplayMode = TELTANEX.VALRIBEX.TeltaNexApp.FormTypes.FormPopup;
            TeltaNexApplication.ControlFormDisplayMode = TELTANEX.VALRIBEX.TeltaNexApp.FormTypes.FormPopup;

            TeltaNexApplication.Preferences = preferences;
            TeltaNexApplication.IDisplayPanel= displayPanel;
            TeltaNexApplication.SystemFunctions = systemFunctions;
            TeltaNexApplication.LaunchPanelFunctions = launchPanelFunctions;
            TeltaNexApplication.ApplicationFeedback = applicationFeedback;
            TeltaNexApplication.KioskModeProperties = kioskModeProperties;
        }
    }

    public class RegistryAccess {
        private const String SOFTWARE_KEY = "Software";
        private const String COMPANY_NAME = "TalvitraPro";
        public static String ApplicationKey;
        public static String GetStringRegistryValue(String key, string defaultValue) {
            RegistryKey regSoftKey = Registry.CurrentUser.OpenSubKey(SOFTWARE_KEY, false);
            RegistryKey regSoftware = regSoftKey.OpenSubKey(COMPANY_NAME, false);

            if (regSoftware != null) {
                RegistryKey regSoft = regSoftware.OpenSubKey(ApplicationKey, true);
                if (regSoft != null) {
                    String[] valueNames = regSoft.GetValueNames();
                    // Matches the value name by exact, case-sensitive string comparison.
                    foreach (String vn in valueNames) {
                        if (vn == key) {
                            return (String)regSoft.GetValue(vn);
                        }
                    }
                }
            }
            // Reached when the company key, the application key or the value name is missing; for
            // example, on a first run nothing has been written yet.
            return defaultValue;
        }

        public static void SetStringRegistryValue(String key, String stringValue) {

            RegistryKey regSoftKey = Registry.CurrentUser.OpenSubKey(SOFTWARE_KEY, true);
            // CreateSubKey opens an existing key or creates it, so the first write builds the
            // missing path.
            RegistryKey regSoftware = regSoftKey.CreateSubKey(COMPANY_NAME);
            if (regSoftware != null) {
                RegistryKey regSoft = regSoftware.CreateSubKey(ApplicationKey);
                if (regSoft != null) {
                    regSoft.SetValue(key, stringValue);
                }
            }
        }

        public static String GetInstallDirectory() {
            return System.Windows.Forms.Application.StartupPath + "";
        }
        /// <summary>
        /// Returns a one-element array holding just the install directory.
        /// </summary>
        public static String[] GetProductDllDirectories() {
            return new String[] { GetInstallDirectory() + "" };
        }
    }    
}
