using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class StorageTests
    {
        [Test]
        public void VenueDirtyFlagReachesTheMainWindow()
        {
            using (MainWindow window = new MainWindow())
            {
                Assert.AreSame(window, TeltaNexStorage.App);
                // Setting the storage flag must reach the window, whose title then ends with "*".
                TeltaNexStorage.IsDirty = true;
                Assert.IsTrue(window.IsDirty);
                StringAssert.EndsWith("*", window.Text);
                TeltaNexStorage.IsDirty = false;
                Assert.IsFalse(TeltaNexStorage.IsDirty);
            }
        }

        [Test]
        public void NetworkAndSyncPreferencesAreReadFromPreferencesXml()
        {
            string path = Path.Combine(Application.CommonAppDataPath, "Preferences.xml");
            // Written before the window is built, because the window reads the preferences when it
            // is constructed.
            File.WriteAllText(path, "<Preferences><LogPrefs/><NetworkPreferences><AppIQNetAddrInfo>77</AppIQNetAddrInfo>"
                + "<EthernetInfo><string>127.0.0.3</string></EthernetInfo></NetworkPreferences>"
                + "<SyncPreferences><FileLoad><AlwaysAsk>false</AlwaysAsk><SendSettings>true</SendSettings></FileLoad></SyncPreferences></Preferences>");
            try
            {
                using (MainWindow window = new MainWindow())
                {
                    Assert.AreSame(window.Prefs, TeltaNexApplication.Preferences);
                    INetworkPreferences net = window.Prefs.Network;
                    Assert.AreEqual(77, net.AppIQNetAddrInfo);
                    CollectionAssert.AreEqual(new[] { "127.0.0.3" }, net.EthernetInfo);
                    Assert.IsFalse(window.Prefs.Sync.FileLoad.AlwaysAsk);
                    Assert.IsTrue(window.Prefs.Sync.FileLoad.SendSettings);
                    // DiscoveredDevice is missing from the file, so it keeps its default of true.
                    Assert.IsTrue(window.Prefs.Sync.DiscoveredDevice.AlwaysAsk);
                }
            }
            finally
            {
                // Deleted in finally so no later window reads this file.
                File.Delete(path);
            }
            // With the file gone, a new window gets the default address.
            using (MainWindow window = new MainWindow())
                CollectionAssert.AreEqual(new[] { "127.0.0.1" }, ((INetworkPreferences)window.Prefs.Network).EthernetInfo);
        }
    }
}
