/*
 * Front for user prompts. Each method shows a header and a message through InformResponseView and
 * returns the UserChoises value the view holds once the prompt returns.
 */
namespace Dradelor.Utils
{
    public interface IUIManager
    {
        IInformResponseView InformResponseView { get; set; }
        ILocateDirectoryView LocateDirectoryView { get; set; }
        
        UserChoises InformAndExitOrExport(string headerMsg, string infoMsg);
        UserChoises InformAndClose(string headerMsg, string infoMsg);
        UserChoises InformAndExitOrRetry(string headerMsg, string infoMsg);
        UserChoises InformAndExitOrRetryClickable(string headerMsg, string infoMsg, string link);
        UserChoises InformAndExit(string headerMsg, string infoMsg);
    }
}
