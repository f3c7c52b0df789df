// Stand-in for RPATSetup.exe, the client's installer, which the web server hands out for the
// self-update. It installs nothing: it notes in RPATSetup.log in the temp folder that it ran.
using System;
using System.IO;

namespace RPATSetup
{
    static class Program
    {
        static void Main()
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "RPATSetup.log"), "RPATSetup ran at " + DateTime.Now.ToString("s") + Environment.NewLine);
        }
    }
}
