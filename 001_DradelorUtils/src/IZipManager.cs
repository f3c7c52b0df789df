using System.Collections.Generic;
using System.IO;

namespace Dradelor.Utils
{
    // ZipManager abstraction layer used due to limitations with .Net framework (description in Implementation)
    public interface IZipManager
    {
        /// <summary>
        /// The parameter name differs from the implementation; named arguments must use useStucture
        /// through this interface.
        /// </summary>
        Stream CreateZipArchive(List<string> fileNames, bool useStucture = true);
        void ExtractItems(Stream archiveStream, string saveDirectory);
        void SaveZipArchive(List<string> fileNames, string fileToSave);
    }
}
