/*
 * Identifies a user, such as a study's interpreting physician, for export.
 */
namespace Dradelor.CloudPAT.Utils.ExportRequests.Models
{
	public class UserInfo
	{
		public int Pky { get; set; }
		public string Name { get; set; }
		public string SFNumber { get; set; }
	}
}
