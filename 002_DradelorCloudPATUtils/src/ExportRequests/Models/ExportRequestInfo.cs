/*
 * Carries one export request: the target office, the FTP destination and credentials, and a date
 * range. RequestUploader builds its upload folder from the office name, office number and FTPPath.
 */
namespace Dradelor.CloudPAT.Utils.ExportRequests.Models
{
	public class ExportRequestInfo
	{
		public int ExportRequest { get; set; }
		public int Office { get; set; }
		public string OfficeName { get; set; }

		public string FTPServer { get; set; }
		public string FTPUser { get; set; }
		public string FTPPass { get; set; }
		public string FTPPath { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }

        public string CreatorEmail { get; set; }
        public string CreatorName { get; set; }
	}
}
