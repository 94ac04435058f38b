/*
 * NUnit tests call OnlineNode's static GetPath through RunStaticMethod. They expect empty output
 * for empty inputs, and the second argument's folders placed before the first path's last segment.
 */
using NUnit.Framework;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.Storage.UnitTest
{
    [TestFixture]
    public class DiscoveryManagerTest
    {

        [Test]
        public void GetPath_emptyParameters()
        {
            string path = (string)UnitTestUtilities.RunStaticMethod(typeof(OnlineNode),"GetPath", new object[] { string.Empty, string.Empty });
            Assert.AreEqual(string.Empty, path);
        }

        [Test]
        public void GetPath()
        {
            // The expected result has no leading backslash from the first path and no trailing
            // backslash from the second.
            string path = (string)UnitTestUtilities.RunStaticMethod(typeof(OnlineNode), "GetPath", new object[] { @"\folder1\folder2\device", @"Room1\Rack1\" });
            Assert.AreEqual(@"folder1\folder2\Room1\Rack1\device", path);
        }
	}
}
