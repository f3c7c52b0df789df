/*
 * Holds everything exported for one patient, including demographics, lookups resolved to text,
 * measurements, scores and studies. RequestUploader serializes the whole object to bundle.json and
 * then walks Studies to copy each study's files.
 */
using System;
using System.Collections.Generic;

namespace Dradelor.CloudPAT.Utils.ExportRequests.Models
{
    public class PatientInfo
    {
        /// <summary>
        /// Used as the patient folder name on upload, as id{Pky}.
        /// </summary>
        public int Pky { get; set; }

        public DateTime CreateDate { get; set; }
        public DateTime? LastModifiedDate { get; set; }

        public string PatientId { get; set; }
        public string ReferringPhysician { get; set; }

        public string Prefix { get; set; }
        public string FirstName { get; set; }
        public string MiddleInitial { get; set; }
        public string LastName { get; set; }
        public string Gender { get; set; }
        public DateTime DateOfBirth { get; set; }

        public string Insurance { get; set; }
        public string OtherInsurance { get; set; }
		
        public string Status { get; set; }

        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string CustomField4 { get; set; }
        public string CustomField5 { get; set; }

        /// <summary>
        /// Height, weight and neck size are kept twice, once per unit system, and either may be
        /// missing.
        /// </summary>
        public int? HeightImperial { get; set; }
        public int? WeightImperial { get; set; }
        public int? NeckImperial { get; set; }

        public int? HeightMetric { get; set; }
        public int? WeightMetric { get; set; }
        public int? NeckMetric { get; set; }

        /// <summary>
        /// Nullable, so an unscored questionnaire stays distinct from a zero score.
        /// </summary>
        public int? EpworthScore { get; set; }
        public int? StopBangScore { get; set; }

        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string MobilePhone { get; set; }
        public string Pager { get; set; }
        public string Email { get; set; }

        public bool? NotificationOptOut { get; set; }

        public string Comments { get; set; }

        public bool? SyncClock { get; set; }
        public bool? Pacemaker { get; set; }
        /// <summary>
        /// Disease and medication names are kept as plain text lists.
        /// </summary>
        public List<string> Diseases { get; set; }
		public List<string> Medications { get; set; }
		public List<InitDeviceInfo> InitDevices { get; set; }

		
        /// <summary>
        /// Must not be null when uploading, because TryUploadToFtp loops over it without a check.
        /// </summary>
        public List<StudyInfo> Studies { get; set; }
    }
}
