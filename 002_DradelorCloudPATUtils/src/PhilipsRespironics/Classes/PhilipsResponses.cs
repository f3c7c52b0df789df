/*
 * Holds the data the patient service sends back or is sent: the lookup info, the locator's GUID
 * and token, the registered device, daily therapy details and company and office lists.
 * GetAndCheckPatient fills a PhilipsPatientInfo, reads PatientGuid and ErrorMessage from the
 * locator answer, then passes that answer on to fetch the registration. Each ComplianceDetail
 * holds the same fields that PatientComplianceData.Insert stores for one date.
 */
using System;
using System.Collections.Generic;

namespace Dradelor.CloudPAT.Utils.PhilipsRespironics
{
    /// <summary>
    /// What is known of a patient when looking them up; any field may be empty.
    /// </summary>
    public class PhilipsPatientInfo
    {
        public string PatientId { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        /// <summary>
        /// GetAndCheckPatient fills this as yyyy-MM-dd, or with null when the given birth date does
        /// not parse.
        /// </summary>
        public string DateOfBirth { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string PatientGUID { get; set; }
        public DateTime ComplianceDate { get; set; }
        public bool HasComplianceData { get; set; }
    }

    /// <summary>
    /// The patient locator's answer; ErrorMessage is set by the code when the lookup failed.
    /// </summary>
    public class PatientLocatorResponse
    {
        /// <summary>
        /// GetAndCheckPatient treats an empty PatientGuid as no patient found, even when
        /// ErrorMessage is empty.
        /// </summary>
        public string PatientGuid { get; set; }
        public string Token { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// The device assigned to a patient.
    /// </summary>
    public class DeviceRegistrationResponse
    {
        public string PatientGuid { get; set; }
        public string DeviceSerialNumber { get; set; }
    }

    public class ComplianceResponse
    {
        public ComplianceResponse()
        {
            // The list starts empty, so a response built without details can be iterated without a
            // null check.
            ComplianceDetails = new List<ComplianceDetail>();
        }

        public List<ComplianceDetail> ComplianceDetails { get; set; }
    }

    /// <summary>
    /// One day of therapy data; two details of the same date are the same day.
    /// </summary>
    public class ComplianceDetail
    {
        public DateTime Date { get; set; }
        public float? AHI { get; set; }
        public float? AutoCpapMeanPressure { get; set; }
        public float? AverageCPAPDevicePressureLTE90 { get; set; }
        public float? BlowerTimeDuration { get; set; }
        public float? ClearAirwayApnea { get; set; }
        public float? LargeLeakMinutes { get; set; }
        public float? PeriodicBreathingMinutes { get; set; }
        /// <summary>
        /// PatientComplianceData counts a stored day with 240 or more of these minutes as a day
        /// over 4 hours.
        /// </summary>
        public long? UsageMinutes { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ComplianceDetail;
            // Only the calendar day is compared: details of one date at 08:00 and 23:00 are equal
            // whatever their values, so Distinct or a HashSet keeps only the first.
            return other != null && other.Date.Date == Date.Date;
        }

        public override int GetHashCode()
        {
            // The hash is taken from the date part alone, so it agrees with Equals.
            return Date.Date.GetHashCode();
        }
    }

    public class CompanyListResponse
    {
        public string Result { get; set; }
        public List<Company> Companies { get; set; }
    }

    public class Company
    {
        public string Name { get; set; }
        public bool CreateUpdatePatients { get; set; }
        public string AccessKey { get; set; }
    }

    public class OfficeListResponse
    {
        public string Result { get; set; }
        public List<Office> Offices { get; set; }
    }

    public class Office
    {
        public string OfficeName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string ContactName { get; set; }
        public string OfficeGUID { get; set; }
    }
}
