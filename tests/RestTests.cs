using System.Configuration;
using System.IO;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Issue M: the rest of the first commit's classes, each on the job the program gives it.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class RestTests
    {
        [Test]
        public void StateVariableDataGoesToTheDatabaseFileTheSettingNames()
        {
            string file = Path.Combine(Path.GetTempPath(), "RestTests-storage.sdf");
            File.Delete(file);
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(SVDataBaseData).Assembly.GetType("Storage.Properties.Settings").GetProperty("Default").GetValue(null);
            Assert.AreEqual(@"c:\storage.sdf", settings["SVDataBaseFile"]);
            settings["SVDataBaseFile"] = file;
            SVLoadedData loaded = new SVLoadedData { ID = 3, ClassID = 0x107, Name = "Gain", DataType = eSvValueTypes.FLOAT32, Value = -5f, Min = -80f, Max = 10f };
            using (SVDataBaseData data = new SVDataBaseData(loaded))
            {
                Assert.IsTrue(File.Exists(file));
                Assert.AreEqual(new object[] { (ushort)3, (ushort)0x107, "Gain", -5f, -80f, 10f }, new object[] { data.ID, data.ClassID, data.Name, data.Value, data.Min, data.Max });
                data.Value = 2.5f;
                Assert.AreEqual(2.5f, data.Value);
            }
        }
    }
}
