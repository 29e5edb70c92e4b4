using System;
using System.Windows.Forms;

namespace WinLogAudit
{
    internal static class Program
    {
        /// <summary>
        /// The application's entry point: runs the main form on a single-threaded apartment, which
        /// Windows Forms dialogs and the clipboard need.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmMain());
        }
    }
}
