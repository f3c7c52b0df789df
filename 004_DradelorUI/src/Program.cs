using System;
using System.Windows.Forms;

namespace Dradelor.UI
{
    static class Program
    {
        /// <summary>
        /// Started by the browser with the launch link as its argument, for example
        /// "dradelor:?token=..&amp;action=Initialize&amp;host=..".
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
