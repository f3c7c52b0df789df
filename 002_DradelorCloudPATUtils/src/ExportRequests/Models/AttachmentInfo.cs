/*
 * Describes a stored study file; RequestUploader uses only Name to find and copy it.
 */
using System;

namespace Dradelor.CloudPAT.Utils.ExportRequests.Models
{
	public class AttachmentInfo
	{
		public string Name { get; set; }
		public string Description { get; set; }
        public DateTime UploadedOn { get; set; }
		public string UploadedBy { get; set; }
	}
}
