/*
 * Records one device initialization call: when it happened, the device serial and the status.
 */
using System;

namespace Dradelor.CloudPAT.Utils.ExportRequests.Models
{
	public class InitDeviceInfo
	{
		public DateTime CallDate { get; set; }
		public string DeviceSerialNumber { get; set; }
		public string Status { get; set; }
	}
}
