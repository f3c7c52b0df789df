/*
 * Two enumerations that name the actions a caller can request.
 */
namespace Dradelor.Utils
{
    public enum ACTION
    {
        Initialize,
        UploadStory
    };

    public enum Actions
    {
        None,
        InitializeStudy,
        UploadStudy,
        ViewStudy

    };
}
