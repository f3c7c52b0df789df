/*
 * Declares the contract for moving files between a drive and the service. Both transfer methods
 * take a token, and the caller reads the outcome afterwards through the status queries,
 * DriveManagerWarnings and ErrorMsg.
 */
using Dradelor.CloudPAT.Utils.Wp.Files;
using System;
using System.Collections.Generic;


namespace Dradelor.Utils
{
    public interface IDriveManager
    {
        void ExportFilesToDrive(string token);

        void UploadFilesFromDrive(string token);
        /// <summary>
        /// The unlock step is a separate call from UploadFilesFromDrive, so the caller runs it as
        /// its own step after an upload.
        /// </summary>
        void UnlockAfterUploadFilesFromDrive();

        bool WasUploadedSuccessfull();
        bool IsPendingUnlockDevice();
        bool WasUploadTimeout();
        Options Options { get; set; }
        IntegrationManager Integration { get; set; }
        IParameters Params { get; set; }
        PatientDat Patient { get; set; }
        String SerialNumber { get; }
        String ErrorMsg { get; set; }
        String UploadFailStudyLink { get; set; }
        List<String> DriveManagerWarnings();

        event EventHandler<DMNotifyEventArgs> DMNotify;
    }
}
