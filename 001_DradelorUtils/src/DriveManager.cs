/*
 * Finds the device's drive and either copies the patient's files and information onto it, or reads
 * a finished study back and uploads it to the server. LocateDrive sets the drive path and letter,
 * and the later DeviceApi calls use them, so it runs first in both operations. The log collected
 * during an operation goes to the server inside OutputParameters, on success or on failure. An
 * upload that fails on the network does not throw: it records the outcome in flags that Controller
 * reads, and it saves a local zip of the study.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Dradelor.CloudPAT.Utils.Wp;
using Dradelor.CloudPAT.Utils.Wp.Files;

namespace Dradelor.Utils
{
    /// <summary>
    /// Finds the device's drive and moves the study files between it and the server. A failure
    /// with a return code is reported to the server and thrown with the code in Data["returnCode"].
    /// </summary>
    public class DriveManager : IDriveManager
    {
        /// <summary>
        /// The controller supplies the UIManager prompts and the folder picker used when a drive or
        /// a previous study needs the user.
        /// </summary>
        private readonly Controller controller;
        private readonly IZipManager zipManager = new ZipManager();
        private readonly DeviceApi deviceApi = new DeviceApi();
        /// <summary>
        /// Warnings are shown by Controller after a successful upload, and the log is joined into
        /// OutputParameters.Log.
        /// </summary>
        private readonly List<string> warnings = new List<string>();
        private readonly List<string> log = new List<string>();
        private string drive;
        /// <summary>
        /// Holds '\0' when the drive path does not start with a drive letter and a colon.
        /// </summary>
        private char letter;
        private bool wasUploaded;
        private bool isPendingUnlock;
        private bool wasUploadTimeout;

        public DriveManager(Controller controller)
        {
            this.controller = controller;
        }

        public Options Options { get; set; }
        public IntegrationManager Integration { get; set; }
        public IParameters Params { get; set; }
        public PatientDat Patient { get; set; }
        public string SerialNumber { get; private set; }
        public string ErrorMsg { get; set; }
        public string UploadFailStudyLink { get; set; }

        public event EventHandler<DMNotifyEventArgs> DMNotify;

        public void ExportFilesToDrive(string token)
        {
            // The cast throws InvalidCastException unless the caller set Params to
            // InputParameters.
            var inputParameters = (InputParameters)Params;
            log.Clear();
            LocateDrive(token, "initerr");
            // A study still on the device must be exported before anything is written to it;
            // ExportPreviousStudy throws if the user declines.
            if (HasPreviousStudy(drive))
            {
                ExportPreviousStudy(token);
            }

            Notify("Copying the patient's files to the device");
            var patientInfoPath = Path.Combine(Constants.OutputDirectory, "patient.xml");
            // The patient XML is saved in the output directory because SetPatientInfoToDevice
            // below reads it from that path.
            File.WriteAllBytes(patientInfoPath, IntegrationManager.DownloadPatientInfoXmlFile(token));
            foreach (var file in inputParameters.FilesList)
            {
                // Leading slashes are trimmed so Path.Combine does not treat the destination as
                // rooted and drop the drive; for example, "/cfg/a.bin" on "E:\" gives
                // "E:\cfg/a.bin".
                var destination = Path.Combine(drive, file.Destination.TrimStart('/', '\\'));
                // A file already on the device is kept unless the entry asks for overwrite.
                if (File.Exists(destination) && !file.IsOverwrite)
                {
                    continue;
                }
                // The download runs outside the try, so its failures propagate without a return
                // code and end in Error. Only an IOException while writing becomes CopyFailed.
                var content = IntegrationManager.DownloadFile(token, file.Source);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.WriteAllBytes(destination, content);
                }
                catch (IOException ex)
                {
                    throw Failure(token, "initerr", ReturnCodes.CopyFailed, ex.Message);
                }
                log.Add("Copied " + file.Source);
            }

            Notify("Writing the patient information to the device");
            SerialNumber = deviceApi.SetPatientInfoToDevice(patientInfoPath, inputParameters.NumberOfNights, inputParameters.SynchronizeWithPcClock, letter);
            log.Add("Patient information written to device " + SerialNumber);
            // Success is reported to the server only after every file and the patient information
            // are on the device.
            IntegrationManager.SendOutputParameters(token, Output(ReturnCodes.Success), SerialNumber);
        }

        public void UploadFilesFromDrive(string token)
        {
            var uploadParameters = (UploadParameters)Params;
            // Controller calls this again on retry, so all outcome state is reset before each
            // attempt.
            wasUploaded = false;
            wasUploadTimeout = false;
            ErrorMsg = null;
            UploadFailStudyLink = null;
            warnings.Clear();
            log.Clear();

            LocateDrive(token, "uperr");
            var studyFolder = Constants.InputDirectory;
            Notify("Reading the study from the device");
            try
            {
                Utils.DeleteAllFiles(studyFolder);
                // Any failure while reading the device, including clearing the folder, is reported
                // as FilesCopyFailed.
                deviceApi.GetStudyFromDevice(studyFolder, letter);
            }
            catch (Exception ex)
            {
                throw Failure(token, "uperr", ReturnCodes.FilesCopyFailed, ex.Message);
            }
            SerialNumber = deviceApi.GetDeviceSerialNumber(letter);

            // The study counts as complete when ReadyFile exists or, if ReadyFile2 is set, when
            // that one does.
            if (!File.Exists(Path.Combine(studyFolder, uploadParameters.ReadyFile)) &&
                (string.IsNullOrEmpty(uploadParameters.ReadyFile2) || !File.Exists(Path.Combine(studyFolder, uploadParameters.ReadyFile2))))
            {
                throw Failure(token, "uperr", ReturnCodes.StudyFilesNotFound, "The device holds no completed study.");
            }
            if (!HasSleepData(studyFolder))
            {
                throw Failure(token, "uperr", ReturnCodes.DataFileEmpty, "The sleep data file " + uploadParameters.ZeroFile + " holds no study data.");
            }
            var nightsFile = File.ReadAllBytes(Path.Combine(studyFolder, uploadParameters.NumNightsFile));
            // The night count is a single byte read at NumNightsOffset in NumNightsFile, so it
            // ranges from 0 to 255.
            var nights = nightsFile[uploadParameters.NumNightsOffset];

            var files = new List<string>();
            // A missing file is skipped unless it is required and the recorded nights reach its
            // MinNumNights; for example, with 1 night, a required file with MinNumNights 2 is
            // skipped.
            foreach (var file in uploadParameters.FilesList)
            {
                var path = Path.Combine(studyFolder, file.Value);
                if (File.Exists(path))
                {
                    files.Add(path);
                }
                else if (file.IsRequired && nights >= file.MinNumNights)
                {
                    throw Failure(token, "uperr", ReturnCodes.StudyFilesNotFound, "The study file " + file.Value + " was not found on the device.");
                }
            }

            var patientFile = Path.Combine(studyFolder, "Patient.dat");
            if (File.Exists(patientFile))
            {
                var patient = new PatientDat();
                patient.FillFieldsByFile(File.ReadAllBytes(patientFile));
                Patient = patient;
                // An invalid Patient.dat only adds a warning and does not stop the upload; Patient
                // stays null when the file is absent.
                if (!patient.Validate())
                {
                    warnings.Add("The patient information on the device is incomplete.");
                }
            }

            Notify("Uploading the study");
            try
            {
                // With IsZip set, all found files go as one archive; otherwise each file is
                // uploaded separately.
                if (uploadParameters.IsZip)
                {
                    IntegrationManager.UploadFile(token, zipManager.CreateZipArchive(files, false), SerialNumber);
                }
                else
                {
                    foreach (var file in files)
                    {
                        IntegrationManager.UploadFile(token, File.OpenRead(file), SerialNumber);
                    }
                }
                // Both flags are set only after every upload call returned, so a partial upload
                // counts as failed.
                wasUploaded = true;
                isPendingUnlock = true;
            }
            catch (Exception ex)
            {
                // Only a WebException with Timeout status sets the timeout flag; any other
                // exception leaves it false.
                wasUploadTimeout = (ex as WebException)?.Status == WebExceptionStatus.Timeout;
                ErrorMsg = ex.Message;
                Directory.CreateDirectory(Constants.OutputDirectory);
                // The collected files are saved so the user keeps a copy of a study that did not
                // upload; Controller shows this path in the retry prompt.
                UploadFailStudyLink = Path.Combine(Constants.OutputDirectory, "Study.zip");
                zipManager.SaveZipArchive(files, UploadFailStudyLink);
            }
        }

        public void UnlockAfterUploadFilesFromDrive()
        {
            // This uses the serial number and drive letter from the last UploadFilesFromDrive
            // call.
            deviceApi.UnlockDevice(SerialNumber, letter);
            isPendingUnlock = false;
        }

        public bool WasUploadedSuccessfull()
        {
            return wasUploaded;
        }

        public bool IsPendingUnlockDevice()
        {
            return isPendingUnlock;
        }

        public bool WasUploadTimeout()
        {
            return wasUploadTimeout;
        }

        public List<string> DriveManagerWarnings()
        {
            // This returns the live list, which the next upload attempt clears.
            return warnings;
        }

        /// <summary>
        /// Looks for a ready volume with the device's label, from FirstCheck on; otherwise the user
        /// locates the drive, or retries, or exits.
        /// </summary>
        private void LocateDrive(string token, string failureAction)
        {
            Notify("Looking for the device");
            // Ready volumes with the device's label are ordered so that drives whose names sort at
            // or after FirstCheck come first, because false sorts before true. For example, with
            // FirstCheck "D:\" and matches on C:\ and E:\, E:\ is chosen. A null FirstCheck
            // compares against "", so the original order is kept.
            drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.VolumeLabel == Params.Label)
                .OrderBy(d => string.Compare(d.Name, Params.FirstCheck ?? "", StringComparison.OrdinalIgnoreCase) < 0)
                .Select(d => d.RootDirectory.FullName)
                .FirstOrDefault();
            // The loop ends only with an existing directory or when the user exits, which throws
            // DeviceNotFound.
            while (drive == null)
            {
                controller.UIManager.LocateDirectoryView.LocateDirectory();
                // The view sets Directory during LocateDirectory, so it is read only after that
                // call.
                var located = controller.UIManager.LocateDirectoryView.Directory;
                if (!string.IsNullOrEmpty(located) && Directory.Exists(located))
                {
                    drive = located;
                }
                else if (controller.UIManager.InformAndExitOrRetry("Device not found", "Connect the device to the PC, then click Retry and locate its drive.") == UserChoises.Exit)
                {
                    throw Failure(token, failureAction, ReturnCodes.DeviceNotFound, "The device was not found.");
                }
            }
            // "E:\" gives 'E'; any path whose second character is not a colon gives '\0'.
            letter = drive.Length > 1 && drive[1] == ':' ? drive[0] : '\0';
            log.Add("Device drive " + drive);
        }

        private bool HasPreviousStudy(string folder)
        {
            // Needs both the ready marker and sleep data, so a device holding only a ready file is
            // not treated as holding a study.
            return File.Exists(Path.Combine(folder, Params.ReadyFile)) && HasSleepData(folder);
        }

        /// <summary>
        /// The sleep data file (ZeroFile) holds more than ZeroNumber bytes.
        /// </summary>
        private bool HasSleepData(string folder)
        {
            var sleepData = new FileInfo(Path.Combine(folder, Params.ZeroFile));
            // For example, with ZeroNumber 1024, a file of exactly 1024 bytes counts as holding no
            // data.
            return sleepData.Exists && sleepData.Length > Params.ZeroNumber;
        }

        /// <summary>
        /// A study that was never uploaded is taken off the device (which unlocks it) and saved as
        /// a zip in the folder the user picks.
        /// </summary>
        private void ExportPreviousStudy(string token)
        {
            // Any choice other than ExportAndProceed ends initialization with PrevStudyFound.
            if (controller.UIManager.InformAndExitOrExport("Previous study found", "The device holds a study that was not uploaded. Export it to a folder of your choice, or exit.") != UserChoises.ExportAndProceed)
            {
                throw Failure(token, "initerr", ReturnCodes.PrevStudyFound, "A previous study was found on the device.");
            }
            var folder = controller.OnBrowseFolders();
            if (string.IsNullOrEmpty(folder))
            {
                throw Failure(token, "initerr", ReturnCodes.PrevStudyFound, "No folder was chosen for the previous study.");
            }
            Notify("Exporting the previous study");
            var studyFolder = Constants.InputDirectory;
            Utils.DeleteAllFiles(studyFolder);
            deviceApi.GetStudyFromDevice(studyFolder, letter, true);
            // The timestamp to the second keeps repeated exports into the same folder from
            // overwriting each other.
            var zipFile = Path.Combine(folder, "Study_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
            zipManager.SaveZipArchive(Directory.GetFiles(studyFolder, "*", SearchOption.AllDirectories).ToList(), zipFile);
            // The folder is emptied again so the exported study is not left in the input
            // directory.
            Utils.DeleteAllFiles(studyFolder);
            log.Add("Previous study exported to " + zipFile);
        }

        private void Notify(string message)
        {
            DMNotify?.Invoke(this, new DMNotifyEventArgs { NotifyMsg = message });
        }

        private OutputParameters Output(ReturnCode code)
        {
            // Log entries are joined with "; " into one string for the server.
            return new OutputParameters { ReturnCode = code.CodeNum, Drive = drive, Log = string.Join("; ", log) };
        }

        /// <summary>
        /// The server is told first, with the log and the code, and then the exception is returned,
        /// not thrown, so callers write "throw Failure(...)". Controller.OnFailure reads the
        /// "returnCode" entry to raise Exit.
        /// </summary>
        private Exception Failure(string token, string failureAction, ReturnCode code, string message)
        {
            log.Add(message);
            ErrorMsg = message;
            IntegrationManager.SendFailureStatus(token, failureAction, Output(code));
            var x = new Exception(message);
            x.Data.Add("returnCode", code);
            return x;
        }
    }
}
