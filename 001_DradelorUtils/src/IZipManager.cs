using System.Collections.Generic;
using System.IO;

namespace Dradelor.Utils
{
    // ZipManager abstraction layer used due to limitations with .Net framework (description in Implementation)
    public interface IZipManager
    {
        Stream CreateZipArchive(List<string> fileNames, bool useStructure = true);
        void ExtractItems(Stream archiveStream, string saveDirectory);
        void SaveZipArchive(List<string> fileNames, string fileToSave);
    }
}
