/*
 * Checks that a minimal subclass of the Object class in scope here, built with base arguments 0
 * and 0, is not null and starts neither online nor busy.
 */
using NUnit.Framework;

namespace TELTANEX.VALRIBEX.Storage.UnitTest
{
    [TestFixture]
    public class ObjectTest
    {
        [Test]
        public void ISVParentTest()
        {
            TestObject o = new TestObject();
            NUnit.Framework.Assert.That(!(o == null));
            NUnit.Framework.Assert.IsFalse(o.IsOnline);
            NUnit.Framework.Assert.IsFalse(o.IsBusy);
        }
    }

    public class TestObject: Object
    {
        public TestObject() : base(0, 0)
        {
        }
    }
}
