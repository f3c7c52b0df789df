/*
 * Pairs a ReturnCodeTypes value with a readable description and exposes the code as an int through
 * CodeNum. ReturnCodes keeps one shared instance for each of eight outcomes.
 */
namespace Dradelor.Utils
{
    public class ReturnCode
    {
        public ReturnCode(ReturnCodeTypes code, string desc)
        {
            Code = code;
            Description = desc;
        }

        public ReturnCodeTypes Code { set; get; }
        public string Description { set; get; }

        public int CodeNum => (int) Code;
    }

    public static class ReturnCodes
    {
        /// <summary>
        /// These static fields and the properties are writable, so setting Code or Description on
        /// one of them changes it for every user of that shared instance.
        /// </summary>
        public static ReturnCode Success = new ReturnCode(ReturnCodeTypes.Success, "Success");
        public static ReturnCode Failure = new ReturnCode(ReturnCodeTypes.Failure, "General failure");
        public static ReturnCode DeviceNotFound = new ReturnCode(ReturnCodeTypes.DeviceNotFound, "Device not found");
        public static ReturnCode PrevStudyFound = new ReturnCode(ReturnCodeTypes.PrevStudyFound, "Previous study found, user exit");
        public static ReturnCode CopyFailed = new ReturnCode(ReturnCodeTypes.CopyFailed, "Copy of files failed");
        public static ReturnCode StudyFilesNotFound = new ReturnCode(ReturnCodeTypes.StudyFilesNotFound, "Study files not found");
        public static ReturnCode FilesCopyFailed = new ReturnCode(ReturnCodeTypes.FilesCopyFailed, "Files copy failed");
        public static ReturnCode DataFileEmpty = new ReturnCode(ReturnCodeTypes.DataFileEmpty, "Data file is empty");
    }
}
