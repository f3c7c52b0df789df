/*
 * A view that shows a header and a message with buttons. UIManager reads CurrenUserChoise right
 * after each Inform call, so an implementation must set it before that call returns.
 */
namespace Dradelor.Utils
{
    public interface IInformResponseView
    {

        UserChoises CurrenUserChoise { get; }
        void InformAndExitRetry(string headerMsg, string infoMsg);
        void InformAndClose(string headerMsg, string infoMsg);
        void InformAndExitRetryClickable(string headerMsg, string infoMsg, string link);
        void InformAndExitExport(string headerMsg, string infoMsg);
        void InformAndExit(string headerMsg, string infoMsg);
    }
}
