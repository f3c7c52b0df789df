/*
 * Holds one dated comment and its author, attached to a study.
 */
using System;

namespace Dradelor.CloudPAT.Utils.ExportRequests.Models
{
	public class CommentInfo
	{
		public DateTime Date { get; set; }
		public string Author { get; set; }
		public string Comment { get; set; }
	}
}
