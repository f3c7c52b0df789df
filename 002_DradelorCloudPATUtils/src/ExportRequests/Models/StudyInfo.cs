/*
 * Holds one study's dates, device, interpretation, results and file names for export.
 * RequestUploader names the study folder from Pky and the study date, then copies the file names
 * and attachment lists from storage.
 */
using System;
using System.Collections.Generic;

namespace Dradelor.CloudPAT.Utils.ExportRequests.Models
{
	public class StudyInfo
	{
		public int Pky { get; set; }
		public int? ResultPky { get; set; }

		public DateTime CreateDate { get; set; }
		public DateTime? LastModifiedDate { get; set; }
		
		/// <summary>
		/// Used for the study folder's date when set; CreateDate is used otherwise.
		/// </summary>
		public DateTime? StudyDate { get; set; }
        public DateTime? StudyDate2 { get; set; }
        public DateTime? StudyDate3 { get; set; }
		
		public string DeviceSerialNumber { get; set; }
        public DateTime? LoadDate { get; set; }
        public DateTime? SentToInterpretationDate { get; set; }
        public DateTime? InterpretationLockDate { get; set; }
		public UserInfo InterpretingPhysician { get; set; }
		public int? WaitingDays { get; set; }
        public bool? RequestedScript { get; set; }
		public string ResultStatus { get; set; }
		public string CategoryForStatistics { get; set; }

		public string AHIDesat { get; set; }
		public string Diagnosis { get; set; }
		public string Recommendation { get; set; }
		public List<CommentInfo> Comments { get; set; }

		public decimal AHIPercent { get; set; }

        public string HWVersion { get; set; }
        public string AnalysisVersion { get; set; }
        public long? AnalysisResponse { get; set; }

        /// <summary>
        /// Storage file names; an empty name is skipped on upload.
        /// </summary>
        public string AnalysisFile { get; set; }
		public string ResultFile { get; set; }
		public string XMLFile { get; set; }
		public string ZzpFile { get; set; }

        /// <summary>
        /// These lists must be non-null for upload, since each is iterated without a null check.
        /// </summary>
        public List<AttachmentInfo> InterpretingPhysicianAttachments { get; set; }
        public List<AttachmentInfo> ProviderAttachments { get; set; }
        public List<AttachmentInfo> ManualEventZptFiles { get; set; }
    }
}
