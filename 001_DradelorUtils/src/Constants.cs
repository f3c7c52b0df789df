using System.Configuration;

namespace Dradelor.Utils
{
    /// <summary>
    /// The client's settings, read once from the program's configuration file.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The web server as host[:port], without the scheme.
        /// </summary>
        public static readonly string ServerUrl = ConfigurationManager.AppSettings["ServerUrl"];
        public static readonly string Protocol = ConfigurationManager.AppSettings["Protocol"];
        public static readonly string ProductVersion = ConfigurationManager.AppSettings["ProductVersion"];
        public static readonly string InputDirectory = ConfigurationManager.AppSettings["InputDirectory"];
        public static readonly string OutputDirectory = ConfigurationManager.AppSettings["OutputDirectory"];
    }
}
