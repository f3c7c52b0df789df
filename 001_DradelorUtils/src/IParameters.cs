/*
 * Result codes, error text, file names and a debug flag shared by parameter objects;
 * UploadParameters implements it and adds upload-specific fields.
 */
namespace Dradelor.Utils
{
    public interface IParameters
    {
        int ReturnCode { get; set; }
        int ErorCode { get; set; }
        string ErrorDescription { get; set; }

        string Label { get; set; }

        string FirstCheck { get; set; }

        string ReadyFile { get; set; }

        string ZeroFile { get; set; }
        int ZeroNumber { get; set; }

        bool IsDebug { get; set; }
    }
}
