/*
 * Holds the executable path and the current process helper that the command wrappers share.
 */
using System.Configuration;
using System.IO;
using Dradelor.CloudPAT.Utils.Helpers;

namespace Dradelor.CloudPAT.Utils.Wp
{
    public class WpApi
    {
        protected ProcessHelper processHelper { get; set; }
        protected string exePath;

        public WpApi(string exeName, bool isServer = false)
        {
            if (isServer)
            {
                var analyzerPath = ConfigurationManager.AppSettings["analyzerPath"];
                // The two parts are joined with no separator, so analyzerPath needs one at its
                // end: D:\bin\ plus x\tool.exe gives D:\bin\tool.exe. If the key is missing, only
                // the file name remains.
                exePath = analyzerPath + Path.GetFileName(exeName);
            }
            else
            {
                exePath = exeName;
            }
        }
    }
}
