/*
 * Maps exit codes of the device interface executable to exceptions. Its codes are plain numbers
 * from 0 to 27 rather than bits, with 10 and 16 absent, and most messages carry a {0} placeholder.
 * checkResult treats every code below 1 as success. This fits DeviceApi.GetDeviceSerialNumber,
 * which reads a serial number encoded as a negative exit code.
 */
using System;
using System.Collections.Generic;
using Dradelor.CloudPAT.Utils.Helpers;

namespace Dradelor.CloudPAT.Utils.Wp.ProcessHelpers
{
	public class DeviceProcessHelper : ProcessHelper
	{
	    public DeviceProcessHelper()
	    {
            // Code 0 maps to empty text, and codes 3, 15 and 27 are complete sentences with no
            // placeholder.
            errorMessages = new Dictionary<int, string>
            {
                {0, ""},
                {1, "Wrong parameters passed to device interface application, {0}"},
                {2, "WatchPAT device is not connected. Verify device connection to the PC and  retry the operation. If problem persists, {0}"},
                {3, "Device cannot be initialized. Exisitng sleep data not uploaded. Please upload the study and retry device intialization."},
                {4, "Failed reading XML file {0}"},
                {5, "Error encuntered during WatchPAT device initialization, {0}"},
                {6, "Error encuntered during WatchPAT device initialization, {0}"},
                {7, "Error encuntered during syncronization of  WatchPAT device clock, {0}"},
                {8, "General error, {0} "},
                {9, "Sleep Study files are read only and cannot be updated, {0} "},
                {11, "Error during retrivieng info from the Watch PAT device, {0}"},
                {12, "Insufficient disk space on the WatchPAT device, {0}"},
                {13, "Patient identifier mismatch, {0}"},
                {14, "Destination folder doesn’t exist, {0} "},
                {15, "Sleep study was not conducted with the WatchPAT device."},
                {17, "Patient information is missing, {0}"},
                {18, "Sleep study data file is missing, {0}"},
                {19, "Error during retrieving study information, {0}"},
                {20, "Error reading Patient information, {0}"},
                {21, "Error during retrieving sleep study files from device. Verify sufficient disk space on your PC. If problem persists, {0}"},
                {22, "Patient Identifier mismatch, {0} "},
                {23, "Patient identifier is missing in patient file.  {0}"},
                {24, "Patient information is missing for device initialization. Retry device initialization. If problem persisits, {0} "},
                {25, "More than one WatchPAT device is connected to the PC. Ensure that only one WatchPAT device is connected and retry the operation. If problem persists, {0}"},
                {26, "WP300 connection problem. Disconnect and reconnect the device to the PC and verify its connection. Retry the operation.  If problem persists, {0}"},
                {27, "Study upload was not successfully completed before the current device was connected. Repeat study upload from desired device."}
            };
	    }

		public override void checkResult(int exitCode)
		{
			var fullErrorMessage = @"DeviceInterface.exe: {0}";

			// Negative codes are not errors here: -1 returns quietly, unlike in the analyzer and
			// viewer helpers, which throw for it.
			if (exitCode < 1)
			{
				return;
			}

			// Any code of 1 or more throws, including 10, 16 and values above 27 that have no
			// entry; the message starts with the executable name.
			throw new Exception(string.Format(fullErrorMessage, getErrorMessage(exitCode)));
		}
	}
}
