using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Only the installed copy goes on; any other start installs and hands over to it.
        if (AppInstall.RelaunchInstalled()) return;
        Application.Run(MainWindow.Create());
    }
}
