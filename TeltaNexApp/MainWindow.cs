using System;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The program's main window: it creates the library's classes, sets them going,
    /// and its menu calls their entry points.
    /// </summary>
    public class MainWindow : Form
    {
        private readonly MenuStrip _menu = new MenuStrip();
        private readonly StatusStrip _statusBar = new StatusStrip();
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();

        public MainWindow()
        {
            Text = TeltaNexStrings.APP_NAME;
            Width = 1024;
            Height = 700;

            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, delegate { Close(); }));
            _menu.Items.Add(file);

            _status.Text = "Ready";
            _statusBar.Items.Add(_status);
            Controls.Add(_statusBar);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
        }
    }
}
