using System;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow(true));
        }
    }
}
