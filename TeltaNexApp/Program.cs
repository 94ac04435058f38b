using System;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainWindow window = new MainWindow();
            // the event log keeps its SQL Server Compact file in Application.CommonAppDataPath
            RenriRa.Start(TeltaNexStrings.APP_NAME, Application.ProductVersion, window);
            Application.Run(window);
        }
    }
}
