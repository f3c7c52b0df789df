/*
 * Static helpers that empty the input and output directories named in Constants. If either
 * directory is missing, they create it instead of failing.
 */
using System.IO;
using Dradelor.CloudPAT.Utils;
using Dradelor.CloudPAT.Utils.Wp.Files;

namespace Dradelor.Utils
{
    public class Utils
    {


        /// <summary>
        /// ClearInOutDirectories
        /// Clears both input and ouptut driectories during Initialize Device phase
        /// </summary>
        public static void ClearInOutDirectories()
        {
            DeleteAllFiles(Constants.InputDirectory);
            DeleteAllFiles(Constants.OutputDirectory);
        }

        /// <summary>
        /// Does nothing for a null or empty path. Otherwise it deletes the top-level files first,
        /// then each subdirectory recursively, and leaves folderPath itself in place.
        /// </summary>
        public static void DeleteAllFiles(string folderPath)
        {
            if (!string.IsNullOrEmpty(folderPath))
            {
                System.IO.DirectoryInfo di = new DirectoryInfo(folderPath);

                FileInfo[] files = null;
                try
                {
                    files = di.GetFiles();
                }
                catch (DirectoryNotFoundException)
                {
                    // to make sure output and input directories exists
                    Directory.CreateDirectory(folderPath);
                    // A directory that was just created is empty, so returning here skips the
                    // delete loops, which would otherwise iterate a null array.
                    return;
                }

                foreach (FileInfo f in files)
                {
                    f.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    // Passing true removes the subdirectory with its contents. A locked file makes
                    // Delete throw, which stops the remaining deletions.
                    dir.Delete(true);
                }
            }
        }
    }
}
