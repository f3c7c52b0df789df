/*
 * Uploads one export request to a file host. The constructor fixes a timestamped folder name, and
 * CreateFolder creates it. TryUploadToFtp then runs once per patient: it writes a JSON bundle and
 * copies each study's files from S3 storage into per-study subfolders. The first failed upload
 * returns false at once, and files already sent stay on the host.
 */
using Dradelor.CloudPAT.Utils.ExportRequests.Models;
using Dradelor.CloudPAT.Utils.Helpers;
using System;

namespace Dradelor.CloudPAT.Utils.ExportRequests
{
	public class RequestUploader
	{
		private readonly FtpHelper _ftpHelper;
		private readonly string _folderName;

		public RequestUploader(ExportRequestInfo requestInfo, int connectionRetries)
		{
			// Connects on port 22 with the request's credentials, retrying as many times as the
			// caller set.
			_ftpHelper = new FtpHelper
			{
				Host = requestInfo.FTPServer,
				Port = 22,
				User = requestInfo.FTPUser,
				Password = requestInfo.FTPPass,
				ConnectionRetries = connectionRetries
			};

			// The folder is "/" plus office name, office number and the UTC time. The time uses
			// sortable format with ':', 'T' and '-' turned into '_', giving a yyyy_MM_dd_HH_mm_ss
			// stamp. Folder is relative to FTPPath, while _folderName includes it.
			Folder = string.Format("/{0}_{1}_{2}", 
				FileHelper.GetValidFileName(requestInfo.OfficeName, false), 
				requestInfo.Office, 
				DateTime.UtcNow.ToString("s").Replace(':','_').Replace('T','_').Replace('-','_'));
			_folderName = requestInfo.FTPPath + Folder;
		}

		public string Folder { get; private set; }

		public void CreateFolder()
		{
			_ftpHelper.CreateFolder(_folderName);
		}

		public bool TryUploadToFtp(PatientInfo patientInfo)
		{
			// Each patient gets a subfolder named id plus the patient key.
			var patientFolder = string.Format("{0}/id{1}", _folderName, patientInfo.Pky);
			_ftpHelper.CreateFolder(patientFolder);

			var patientBundle = Serialize.ToJson(patientInfo);
			// The bundle is sent before any study files, so a failed bundle uploads nothing else
			// for the patient.
			if (!_ftpHelper.TryStringUpload(patientBundle, "bundle.json", patientFolder))
				return false;

			foreach (var study in patientInfo.Studies)
			{
			    // Study folders look like study_{Pky}_yyyy_MM_dd, using StudyDate when set and
			    // CreateDate otherwise.
			    var studyFolder = string.Format("{0}/study_{1}_{2:yyyy_MM_dd}", 
			        patientFolder, 
			        study.Pky, 
			        study.StudyDate ?? study.CreateDate);
			    _ftpHelper.CreateFolder(studyFolder);

			    // Storage keys are a prefix plus the file name. The analysis, XML and manual event
			    // files all share the dat/ prefix.
			    if (!TryCopyFileFromAwsToFtp("zzzPatFiles/", study.ZzpFile, studyFolder))
			        return false;
			    if (!TryCopyFileFromAwsToFtp("dat/", study.AnalysisFile, studyFolder))
			        return false;
			    if (!TryCopyFileFromAwsToFtp("Result/", study.ResultFile, studyFolder))
			        return false;
			    if (!TryCopyFileFromAwsToFtp("dat/", study.XMLFile, studyFolder))
			        return false;

			    foreach (var manualEventZpt in study.ManualEventZptFiles)
			    {
			        if (!TryCopyFileFromAwsToFtp("dat/", manualEventZpt.Name, studyFolder))
			            return false;
			    }

			    foreach (var attachment in study.InterpretingPhysicianAttachments)
			    {
			        if (!TryCopyFileFromAwsToFtp("Attachments/", attachment.Name, studyFolder))
			            return false;
			    }
                foreach (var attachment in study.ProviderAttachments)
                {
                    if (!TryCopyFileFromAwsToFtp("Attachments/", attachment.Name, studyFolder))
                        return false;
                }
            }
			
			return true;
		}

		private bool TryCopyFileFromAwsToFtp(string filePrefix, string fileName, string studyFolderName)
		{
			// An empty or null name counts as success, so studies missing a file still upload.
			if (string.IsNullOrEmpty(fileName)) return true;

			var filePath = filePrefix + fileName;
			// The storage stream is disposed once the upload returns.
			using (var awsStream = new AwsS3Helper().GetStream(filePath))
				return _ftpHelper.TryStreamUpload(awsStream, fileName, studyFolderName);
		}
	}
}
