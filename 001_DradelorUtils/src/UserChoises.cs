/*
 * The three answers a prompt can return through IUIManager.
 */
namespace Dradelor.Utils
{
    public enum UserChoises
    {
        Retry, Exit, ExportAndProceed
    }
}
