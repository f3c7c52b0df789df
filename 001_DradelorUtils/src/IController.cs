using Dradelor.Utils;
using System;
namespace Dradelor.Utils
{
    /// <summary>
    /// Contract between the view and the workflow; the commands run the work and the events report
    /// progress back to the view.
    /// </summary>
    public interface IController
    {
        IUIManager UIManager { get; set; }
        Options InitOptions { get; }

        // Execute commands
        void OpenStudyInViewer(string resultId, string chartID, String addParam, string loginId, string token);
        void UploadStudy(String token);
        void InitializeDevice(String token);
        /// <summary>
        /// Returns a string, presumably the installer location.
        /// </summary>
        string DownloadLatestInstaller();

        // Notification to view (async)
        event EventHandler InitializingDevice;
        event EventHandler UploadStarted;
        event EventHandler Hide;
        event EventHandler Show;
        event EventHandler TokenExpire;
        event EventHandler<SuccessEventArgs> Success;
        /// <summary>
        /// Carries a ControllerEventArgs with the exception; error text with a return code goes
        /// through Exit.
        /// </summary>
        event EventHandler Error;
        event EventHandler<ReturnEventArgs> Exit;
        event EventHandler<BrowseFoldersEventArgs> BrowseFolders;
        event EventHandler<UINotifyEventArgs> Notify;
    }
}
