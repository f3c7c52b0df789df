namespace Dradelor.CloudPAT.Utils.StudiesExpire.Models
{
    /// <summary>
    /// Contains office retention info
    /// </summary>
    public class OfficeRetentionInfo
    {
        /// <summary>
        /// Office key
        /// </summary>
        public int Office { get; set; }

        /// <summary>
        /// Office to remove expired studies
        /// </summary>
        public int ExpiredStudiesOffice { get; set; }

        /// <summary>
        /// Retention in days
        /// </summary>
        public int StudyRetention { get; set; }
    }
}
