/*
 * Implements IUIManager by passing each prompt to the matching InformResponseView method and then
 * reading CurrenUserChoise. The manager keeps no state of its own, and none of its methods use
 * LocateDirectoryView. InformResponseView must be assigned before any prompt is shown.
 */
namespace Dradelor.Utils
{
    public class UIManager : IUIManager
    {
        public IInformResponseView InformResponseView { get; set; }
        public ILocateDirectoryView LocateDirectoryView { get; set; }


        // Inform and ask to Retry or Exit
        public UserChoises InformAndExitOrRetry(string headerMsg, string infoMsg)
        {
            // The choice is read only after the view call returns, so the view must have recorded
            // the user's answer by then. If InformResponseView is null, this line throws
            // NullReferenceException, and every other prompt method fails the same way.
            InformResponseView.InformAndExitRetry(headerMsg, infoMsg);
            return InformResponseView.CurrenUserChoise;
        }

        // Inform and close
        public UserChoises InformAndClose(string headerMsg, string infoMsg)
        {
            InformResponseView.InformAndClose(headerMsg, infoMsg);
            return InformResponseView.CurrenUserChoise;
        }

        // Inform and ask to Retry or Exit as well as a clickable link
        public UserChoises InformAndExitOrRetryClickable(string headerMsg, string infoMsg, string link)
        {
            InformResponseView.InformAndExitRetryClickable(headerMsg, infoMsg, link);
            return InformResponseView.CurrenUserChoise;
        }

        public UserChoises InformAndExitOrExport(string headerMsg, string infoMsg)
        {
            InformResponseView.InformAndExitExport(headerMsg, infoMsg);
            return InformResponseView.CurrenUserChoise;
        }

        public UserChoises InformAndExit(string headerMsg, string infoMsg)
        {
            InformResponseView.InformAndExit(headerMsg, infoMsg);
            return InformResponseView.CurrenUserChoise;
        }

    }
}
