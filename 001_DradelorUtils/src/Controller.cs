/*
 * Drives the client's three flows, which are preparing a device for a study, uploading a finished
 * study, and opening a study in the viewer and sending back edited event files; it also downloads
 * the installer. The controller owns a DriveManager that gets these options and a reference back
 * to the controller, and it relays that manager's DMNotify messages as its own Notify. Before each
 * drive operation, Params must be set from the server's response, because DriveManager casts it to
 * the type that operation needs. Every flow catches its exceptions in OnFailure, which chooses
 * between Exit and Error depending on whether the exception carries a return code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Dradelor.CloudPAT.Utils.Wp;
using Dradelor.CloudPAT.Utils.Wp.Files;

namespace Dradelor.Utils
{
    /// <summary>
    /// Runs the client's actions on the caller's thread and reports progress through the events.
    /// A failure with a known return code ends with Exit; any other failure raises Error with a
    /// ControllerEventArgs.
    /// </summary>
    public class Controller : IController
    {
        private readonly IDriveManager driveManager;
        /// <summary>
        /// Only OpenStudyInViewer uses this, to unpack the study downloaded from the server.
        /// </summary>
        private readonly IZipManager zipManager = new ZipManager();

        public Controller(IUIManager uiManager, string queryString)
        {
            UIManager = uiManager;
            // InitOptions must exist before the next line, because the DriveManager is given it
            // when it is built.
            InitOptions = new Options(queryString);
            // The manager gets this controller so it can reach UIManager for prompts and
            // OnBrowseFolders when it exports a previous study.
            driveManager = new DriveManager(this) { Options = InitOptions };
            // The sender becomes this controller, so the view listens to a single source for
            // progress, whichever object produced the message.
            driveManager.DMNotify += (sender, e) => Notify?.Invoke(this, new UINotifyEventArgs { NotifyMsg = e.NotifyMsg, AdditionalInfo = e.AdditionalInfo, IsHighlighted = e.IsHighlighted });
        }

        public IUIManager UIManager { get; set; }
        public Options InitOptions { get; private set; }

        public event EventHandler InitializingDevice;
        public event EventHandler UploadStarted;
        public event EventHandler Hide;
        public event EventHandler Show;
        public event EventHandler TokenExpire;
        public event EventHandler<SuccessEventArgs> Success;
        public event EventHandler Error;
        public event EventHandler<ReturnEventArgs> Exit;
        public event EventHandler<BrowseFoldersEventArgs> BrowseFolders;
        public event EventHandler<UINotifyEventArgs> Notify;

        /// <summary>
        /// Asks the view for a folder; empty when the view has none.
        /// </summary>
        internal string OnBrowseFolders()
        {
            var args = new BrowseFoldersEventArgs();
            // Handlers are expected to fill SelectedFolder; DriveManager treats null or empty as
            // the user declining to pick a folder.
            BrowseFolders?.Invoke(this, args);
            return args.SelectedFolder;
        }

        public void InitializeDevice(string token)
        {
            try
            {
                // This is raised before any server call, so the view shows progress even if
                // retrieving the parameters fails.
                InitializingDevice?.Invoke(this, EventArgs.Empty);
                var inputParameters = IntegrationManager.RetrieveInputParams(token);
                // A nonzero code becomes a plain exception with no "returnCode" in Data, so
                // OnFailure raises Error, not Exit.
                if (inputParameters.ReturnCode != 0)
                {
                    throw new Exception(inputParameters.ErrorDescription);
                }
                // The working directories are cleared only after the parameters arrived, so a
                // server failure leaves them untouched.
                Utils.ClearInOutDirectories();
                // This must be set before ExportFilesToDrive, which casts Params to
                // InputParameters.
                driveManager.Params = inputParameters;
                driveManager.ExportFilesToDrive(token);
                Success?.Invoke(this, new SuccessEventArgs(ReturnCodes.Success, "Device initialization completed", "The device is ready for the study. You can close this window."));
            }
            catch (Exception ex)
            {
                OnFailure(ex);
            }
        }

        public void UploadStudy(string token)
        {
            try
            {
                UploadStarted?.Invoke(this, EventArgs.Empty);
                var uploadParameters = IntegrationManager.RetrieveUploadParams(token);
                if (uploadParameters.ReturnCode != 0)
                {
                    throw new Exception(uploadParameters.ErrorDescription);
                }
                // UploadFilesFromDrive casts Params to UploadParameters, so this assignment must
                // come first.
                driveManager.Params = uploadParameters;
                driveManager.UploadFilesFromDrive(token);
                // Each attempt resets the manager's outcome flags. The loop ends only on success
                // or when the user picks Exit. Failures such as a missing drive or missing study
                // files throw out of UploadFilesFromDrive and reach the catch, not this loop.
                while (!driveManager.WasUploadedSuccessfull())
                {
                    // The timeout flag is true only when the last attempt failed with a
                    // WebException whose status was Timeout.
                    var header = driveManager.WasUploadTimeout() ? "Study upload timed out" : "Study upload failed";
                    // After a failed upload the manager saves the files as a local zip and puts
                    // its path in UploadFailStudyLink, so the clickable prompt is used whenever
                    // that copy exists.
                    var choice = string.IsNullOrEmpty(driveManager.UploadFailStudyLink)
                        ? UIManager.InformAndExitOrRetry(header, driveManager.ErrorMsg)
                        : UIManager.InformAndExitOrRetryClickable(header, driveManager.ErrorMsg, driveManager.UploadFailStudyLink);
                    if (choice == UserChoises.Exit)
                    {
                        Exit?.Invoke(this, new ReturnEventArgs(ReturnCodes.Failure, header, driveManager.ErrorMsg));
                        return;
                    }
                    driveManager.UploadFilesFromDrive(token);
                }

                // The pending flag is set together with a successful upload, so the device is
                // unlocked only after the server has the study.
                if (driveManager.IsPendingUnlockDevice())
                {
                    driveManager.UnlockAfterUploadFilesFromDrive();
                }
                Success?.Invoke(this, new SuccessEventArgs(ReturnCodes.Success, "Study upload completed", "The study was uploaded. You can disconnect the device and close this window."));
                // Warnings are cleared at the start of each attempt, so only those from the
                // successful attempt are shown, after Success.
                foreach (var warning in driveManager.DriveManagerWarnings())
                {
                    Notify?.Invoke(this, new UINotifyEventArgs { NotifyMsg = warning, IsHighlighted = true });
                }
            }
            catch (Exception ex)
            {
                OnFailure(ex);
            }
        }

        /// <summary>
        /// addParam "readonly" opens the study without editing. Event files are kept per night as
        /// EventsN.zpt in the study folder; those the user changed are uploaded and a new report
        /// is asked for.
        /// </summary>
        public void OpenStudyInViewer(string resultId, string chartID, string addParam, string loginId, string token)
        {
            try
            {
                bool isUnauthorized;
                byte[] study;
                // The fetch repeats while it returns nothing and reports unauthorized, raising
                // TokenExpire before each retry. An empty result without that flag ends the loop
                // and is handled below.
                while ((study = IntegrationManager.GetAnalyzerZzpByResult(resultId, token, out isUnauthorized)).Length == 0 && isUnauthorized)
                {
                    TokenExpire?.Invoke(this, EventArgs.Empty);
                }
                if (study.Length == 0)
                {
                    Exit?.Invoke(this, new ReturnEventArgs(ReturnCodes.Failure, "Unable to open the study", "The study files could not be retrieved from the server."));
                    return;
                }

                var studyFolder = Constants.InputDirectory;
                // The input directory is emptied first so files from an earlier study cannot mix
                // with the extracted ones.
                Utils.DeleteAllFiles(studyFolder);
                zipManager.ExtractItems(new MemoryStream(study), studyFolder);

                var nights = 1;
                var patientFile = Path.Combine(studyFolder, "Patient.dat");
                if (File.Exists(patientFile))
                {
                    var patient = new PatientDat();
                    patient.FillFieldsByFile(File.ReadAllBytes(patientFile));
                    // The count is floored at 1, so night 1 is always fetched; for example, a
                    // NumberOfNights of 0 gives 1, and 3 gives 3.
                    nights = Math.Max(1, (int)patient.NumberOfNights);
                }

                var eventFiles = new Dictionary<int, byte[]>();
                for (var night = 1; night <= nights; night++)
                {
                    byte[] eventFile;
                    while ((eventFile = IntegrationManager.GetLatestEventZptFile(resultId, night, token, out isUnauthorized)).Length == 0 && isUnauthorized)
                    {
                        TokenExpire?.Invoke(this, EventArgs.Empty);
                    }
                    // When the server has no event file for a night, nothing is written, and any
                    // EventsN.zpt from the extracted zip stays in place.
                    if (eventFile.Length > 0)
                    {
                        File.WriteAllBytes(EventFilePath(studyFolder, night), eventFile);
                    }
                    // The hash records the file as it is before viewing. A missing file hashes to
                    // an empty array, so a file the viewer creates later counts as changed.
                    eventFiles[night] = Hash(EventFilePath(studyFolder, night));
                }

                // The comparison ignores case, so "READONLY" also opens the study without editing.
                var isReadonly = string.Equals(addParam, "readonly", StringComparison.OrdinalIgnoreCase);
                Hide?.Invoke(this, EventArgs.Empty);
                try
                {
                    if (isReadonly)
                    {
                        new ViewerApi().ViewStudyReadonly(studyFolder, chartID);
                    }
                    else
                    {
                        new ViewerApi().ViewStudy(studyFolder, chartID);
                    }
                }
                finally
                {
                    // Show is in a finally block, so the window comes back even if the viewer
                    // throws.
                    Show?.Invoke(this, EventArgs.Empty);
                }

                // In readonly mode nothing is compared. Otherwise a night counts as changed when
                // its MD5 after viewing differs from the one taken before; for example, night 2
                // absent before and written by the viewer now has a 16-byte hash against an empty
                // one.
                var changedNights = isReadonly ? new List<int>() : eventFiles.Where(e => !Hash(EventFilePath(studyFolder, e.Key)).SequenceEqual(e.Value)).Select(e => e.Key).ToList();
                foreach (var night in changedNights)
                {
                    var path = EventFilePath(studyFolder, night);
                    // The upload is retried while it reports unauthorized, and the file is opened
                    // again for every attempt.
                    IntegrationManager.UploadUserEventFile(File.OpenRead(path), resultId, Path.GetFileName(path), night, token, out isUnauthorized);
                    while (isUnauthorized)
                    {
                        TokenExpire?.Invoke(this, EventArgs.Empty);
                        IntegrationManager.UploadUserEventFile(File.OpenRead(path), resultId, Path.GetFileName(path), night, token, out isUnauthorized);
                    }
                }

                if (changedNights.Count > 0)
                {
                    string answer;
                    // An empty answer with unauthorized set means retry. An empty answer otherwise
                    // means the report was requested, and any other text is the server's error
                    // message.
                    while ((answer = IntegrationManager.GenerateNewReport(resultId, loginId, token, out isUnauthorized)) == string.Empty && isUnauthorized)
                    {
                        TokenExpire?.Invoke(this, EventArgs.Empty);
                    }
                    if (!string.IsNullOrEmpty(answer))
                    {
                        Exit?.Invoke(this, new ReturnEventArgs(ReturnCodes.Failure, "New report was not generated", answer));
                        return;
                    }
                }
                // The closing message depends only on whether any night's event file changed.
                Success?.Invoke(this, new SuccessEventArgs(ReturnCodes.Success, "Study viewing completed", changedNights.Count > 0 ? "Your changes were saved and a new report was requested." : "No changes were made to the study."));
            }
            catch (Exception ex)
            {
                OnFailure(ex);
            }
        }

        public string DownloadLatestInstaller()
        {
            var installer = IntegrationManager.InstallerDownload();
            // An empty download yields an empty path instead of a file.
            if (installer.Length == 0)
            {
                return string.Empty;
            }
            // The installer always goes to the same name in the temp folder, so each download
            // overwrites the previous one.
            var path = Path.Combine(Path.GetTempPath(), "RPATSetup.exe");
            File.WriteAllBytes(path, installer);
            return path;
        }

        private static string EventFilePath(string studyFolder, int night)
        {
            // Night 2, for example, gives "Events2.zpt" in the study folder.
            return Path.Combine(studyFolder, "Events" + night + ".zpt");
        }

        private static byte[] Hash(string path)
        {
            if (!File.Exists(path))
            {
                // An empty array never equals a 16-byte MD5 hash, so a file that appears or
                // disappears always counts as a change.
                return new byte[0];
            }
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(File.ReadAllBytes(path));
            }
        }

        /// <summary>
        /// A failure that carries a return code (already reported to the server) ends with Exit.
        /// </summary>
        private void OnFailure(Exception ex)
        {
            // DriveManager.Failure puts this entry in Data. Exceptions thrown by this controller
            // or by library calls have none, so they end in Error.
            var code = ex.Data["returnCode"] as ReturnCode;
            if (code != null)
            {
                Exit?.Invoke(this, new ReturnEventArgs(code, code.Description, ex.Message));
            }
            else
            {
                Error?.Invoke(this, new ControllerEventArgs(ex));
            }
        }
    }
}
