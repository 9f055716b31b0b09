// Stand-in for MIVELIA PDF Editor, whose own build is not available here:
// it only opens a window that names itself and the folder it runs from.
using System;
using System.Windows.Forms;

namespace MIVELIA.StandaloneInstaller
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form
            {
                Text = "MIVELIA PDF Editor (bản thay thế) - " + AppDomain.CurrentDomain.BaseDirectory
            });
        }
    }
}
