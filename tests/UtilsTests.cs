using System.Collections.Generic;
using System.Drawing;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.Utils.ImportExport;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture]
    public class UtilsTests
    {
        [Test]
        public void BitsAreReadAndWritten()
        {
            Assert.IsTrue(Bit.Get(0x10, 4));
            Assert.IsFalse(Bit.Get(0x10, 3));
            // 0x10 is bit 4; setting bit 3 adds 0x08 to give 0x18.
            Assert.AreEqual(0x18u, Bit.Set(0x10, 3, true));
            Assert.AreEqual(0x08u, Bit.Set(0x18, 4, false));
        }

        [Test]
        public void VersionsCompareFieldByField()
        {
            // Fields compare as numbers: 2 < 10, although "1.2.3" sorts after "1.10.0" as text.
            Assert.IsTrue(VersionCompare.IsLessThan("1.2.3", "1.10.0"));
            Assert.IsTrue(VersionCompare.IsGreaterThan("2.0", "1.99.99"));
            Assert.IsTrue(VersionCompare.AreEqual("1.2.3.4", "1.2.3.4"));
            Assert.IsTrue(VersionCompare.IsLessThanEqualTo("1.2", "1.2.0"));
            // A version that is not numeric never compares as greater or equal.
            Assert.IsFalse(VersionCompare.IsGreaterThanEqualTo("bad", "1.0"));
        }

        [Test]
        public void StringsRoundTripAsAscii()
        {
            byte[] bytes = StringHelper.StringToByteArray("Amp-1");
            // One byte per character.
            Assert.AreEqual(new byte[] { 0x41, 0x6d, 0x70, 0x2d, 0x31 }, bytes);
            Assert.AreEqual("Amp-1", StringHelper.ByteArrayToString(bytes));
        }

        [Test]
        public void ColorsAreLightenedAndDarkened()
        {
            // Each channel is multiplied by 1 + 0.5: 100, 50, 20 become 150, 75, 30.
            Assert.AreEqual(Color.FromArgb(255, 150, 75, 30), ColorHelper.ModifyColor(Color.FromArgb(100, 50, 20), 0.5f));
            // 200 * 1.5 = 300 is clamped to 255.
            Assert.AreEqual(Color.FromArgb(255, 255, 255, 255), ColorHelper.ModifyColor(Color.FromArgb(200, 200, 200), 0.5f));
            // A pure colour has a zero gain: its empty channels are raised instead.
            Assert.AreEqual(Color.FromArgb(255, 255, 127, 127), ColorHelper.ModifyColor(Color.FromArgb(255, 0, 0), 0.5f));
            // A negative factor darkens: 255 * 0.5 = 127.5, truncated to 127.
            Assert.AreEqual(Color.FromArgb(255, 127, 0, 0), ColorHelper.ModifyColor(Color.FromArgb(255, 0, 0), -0.5f));
        }

        [Test]
        public void PathsJoinWithOneSeparator()
        {
            // Exactly one separator between the parts, whether both, one or neither side carries
            // it, and none is added at the end.
            Assert.AreEqual("\\Room\\Rack", NodeCollectionPathHelper.Combine("\\Room\\", "\\Rack"));
            Assert.AreEqual("\\Room\\Rack", NodeCollectionPathHelper.Combine("\\Room", "Rack"));
            Assert.AreEqual("\\Room\\Rack", NodeCollectionPathHelper.Combine("\\Room\\", "Rack"));
        }

        [Test]
        public void UserPasswordsAreReplacedByTheAdminPassword()
        {
            ReplacePassword replace = new ReplacePassword();
            replace.admin = new byte[] { 1, 2, 3 };
            List<string> lines = new List<string>
            {
                "<NodeManager Address=\"16\">",
                "<UserPasswordA Len=\"16\">AAAAAAAAAAAAAAAAAAAAAA==</UserPasswordA>",
                "<UserPasswordB Len=\"16\">AAAAAAAAAAAAAAAAAAAAAA==</UserPasswordB>",
                "<AdminPassword Len=\"16\">AAAAAAAAAAAAAAAAAAAAAA==</AdminPassword>",
                "</NodeManager>"
            };
            // Both user password lines are dropped. The admin line is written again with Len taken
            // from the admin's three bytes, six tabs in front, and the lines joined by "\n".
            Assert.AreEqual("<NodeManager Address=\"16\">\n\t\t\t\t\t\t<AdminPassword Len=\"3\">AQID</AdminPassword>\n</NodeManager>",
                replace.ReplacePasswordAction(lines));
        }
    }
}
