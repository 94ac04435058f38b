using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class MainWindowTests
    {
        [Test]
        public void MainWindowOpensAndFileExitClosesIt()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                Assert.AreEqual("System Architect", window.Text);
                ToolStripMenuItem file = (ToolStripMenuItem)window.MainMenuStrip.Items[0];
                // Exit is taken to be the File menu's last item; the window is hidden once it has
                // run.
                file.DropDownItems[file.DropDownItems.Count - 1].PerformClick();
                Assert.IsFalse(window.Visible);
            }
        }
    }
}
