/*
 * Holds one patient's details as settable properties with no logic. Numbers, the birth date and
 * the flags are nullable, so a value that was not given stays null instead of becoming zero or
 * false.
 */
using System;

namespace Dradelor.CloudPAT.Utils.Models
{
    /// <summary>
    /// Patient model, as a patient.xml file holds it.
    /// </summary>
    public class Patient
    {
        public string ID { get; set; }
        public string UniquePatientIdentification { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Sex { get; set; }
        public DateTime? BirthDay { get; set; }
        public double? Weight { get; set; }
        public double? Height { get; set; }
        public double? NeckSize { get; set; }
        public double? EpworthScore { get; set; }
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string MobilePhone { get; set; }
        public string Pager { get; set; }
        public string Email { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// Both lists may be null as well as empty; nothing here sets them.
        /// </summary>
        public string[] HistoryDisease { get; set; }
        public string[] Medication { get; set; }
        public bool? Pacemaker { get; set; }
        public bool? PatientIDOnly { get; set; }
        public bool? SetRealPatientID { get; set; }
        public string Comments { get; set; }
        public string Coverage { get; set; }
    }
}
