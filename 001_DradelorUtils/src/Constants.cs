using System.Configuration;

namespace Dradelor.Utils
{
    /// <summary>
    /// The client's settings, read from the program's configuration file.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The web server as host[:port], without the scheme.
        /// </summary>
        public static string ServerUrl
        {
            get { return ConfigurationManager.AppSettings["ServerUrl"]; }
        }

        public static string Protocol
        {
            get { return ConfigurationManager.AppSettings["Protocol"]; }
        }

        public static string ProductVersion
        {
            get { return ConfigurationManager.AppSettings["ProductVersion"]; }
        }

        public static string InputDirectory
        {
            get { return ConfigurationManager.AppSettings["InputDirectory"]; }
        }

        public static string OutputDirectory
        {
            get { return ConfigurationManager.AppSettings["OutputDirectory"]; }
        }
    }
}
