using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace Dradelor.Utils
{
    /// <summary>
    /// ZipManager
    /// Abstraction layer for third party zip library(.Net has limited functionality which could not be used on this project) 
    /// </summary>
    class ZipManager : IZipManager
    {

        #region IZipManager
        /// <summary>
        /// CreateZipArchive
        /// Create a zip archive from given file names while keeping folder structure and 
        /// Saves the zip file as a memory stream and returns to caller
        /// </summary>
        /// <param name="fileNames"></param>
        /// <param name="useStructure">keep hold structure of directories when compressing</param>
        /// <returns></returns>
        public Stream CreateZipArchive(List<string> fileNames, bool useStructure = true)
        {
            using (ZipFile zipFile = new ZipFile())
            {
                zipFile.TempFileFolder = Path.GetTempPath();
                // A threshold of -1 turns off parallel deflate, so every entry is compressed on a
                // single thread.
                zipFile.ParallelDeflateThreshold = -1;

                foreach (String fileName in fileNames)
                {
                    if (useStructure)
                    {
                        // Without a second argument the entry keeps the folder path of the source file
                        // inside the archive.
                        ZipEntry zipEntry = zipFile.AddFile(fileName);
                    }
                    else
                    {
                        //save all files in a flat structure inside zip file
                        zipFile.AddFile(fileName, "");
                    }
                }

                // The whole archive is held in memory, so a large study uses memory equal to the
                // compressed size.
                Stream zipStream = new MemoryStream();
                zipFile.Save(zipStream);
                // Position stays at the end after Save; a reader must seek to 0 before reading.
                return zipStream;
            }
        }

        /// <summary>
        /// Saves a zip file on desk
        /// </summary>
        /// <param name="fileNames"></param>
        /// <param name="fileToSave"></param>
        public void SaveZipArchive(List<string> fileNames, string fileToSave)
        {
            using (ZipFile zipFile = new ZipFile())
            {
                zipFile.TempFileFolder = Path.GetTempPath();
                zipFile.ParallelDeflateThreshold = -1;

                foreach (String fileName in fileNames)
                {
                    ZipEntry zipEntry = zipFile.AddFile(fileName);
                }

                // Always keeps the folder structure; an existing file at fileToSave is overwritten.
                zipFile.Save(fileToSave);
            }
        }

        /// <summary>
        /// Extracts every entry of the archive into the given directory, overwriting files there
        /// </summary>
        /// <param name="archiveStream"></param>
        /// <param name="saveDirectory"></param>
        public void ExtractItems(Stream archiveStream, string saveDirectory)
        {
            using (ZipFile zipFile = ZipFile.Read(archiveStream))
            {
                zipFile.ExtractAll(saveDirectory, ExtractExistingFileAction.OverwriteSilently);
            }
        }
        #endregion
    }
}
