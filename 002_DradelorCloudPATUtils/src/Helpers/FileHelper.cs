using System.IO;
using System.Linq;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// File names made safe to write.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// The name with each character a file name cannot hold, and each space unless keepSpaces
        /// is set, replaced by _.
        /// </summary>
        public static string GetValidFileName(string name, bool keepSpaces)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string((name ?? string.Empty).Select(c => invalid.Contains(c) || (!keepSpaces && c == ' ') ? '_' : c).ToArray());
        }

        /// <summary>
        /// The file name part of a stored name, made valid.
        /// </summary>
        public static string GetFriendlyFileName(string storedName)
        {
            return GetValidFileName(Path.GetFileName((storedName ?? string.Empty).Replace('\\', '/').Split('/').Last()), true);
        }
    }
}
