/*
 * Holds one appointment record as plain settable properties with no logic; the start and end dates
 * and the physician are nullable, while the creator, creation date, last modifier and modification
 * date are value types that always hold a value.
 */
namespace Dradelor.CloudPAT.Utils.Models
{
    using System;

    /// <summary>
    /// Appointment Model
    /// </summary>
    public class Appointment
    {
        public int Appointment1 { get; set; }
        public int Patient { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string PatientStatus { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public int LastModifiedBy { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public int? Physician { get; set; }
        public string ExternalId { get; set; }
    }
}
