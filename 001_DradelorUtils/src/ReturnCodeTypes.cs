/*
 * Numeric result codes: 0 and 1 give the general outcome, 101 to 103 cover DID errors, and 111 to
 * 113 cover upload errors.
 */
namespace Dradelor.Utils
{
    public enum ReturnCodeTypes
    {
        Success = 0,
        Failure = 1,

        // DID errors 
        DeviceNotFound = 101,
        PrevStudyFound = 102,
        CopyFailed = 103,

        // Upload errors
        StudyFilesNotFound = 111,
        FilesCopyFailed = 112,
        DataFileEmpty = 113

    }
}
