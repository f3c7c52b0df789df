/*
 * Holds the device initialization settings: the status fields Controller checks, the label,
 * ready-file and sleep-data checks DriveManager uses to find the drive and detect a previous
 * study, the nights and clock flag written to the device, and the files to copy.
 */
using System.Collections.Generic;

namespace Dradelor.Utils
{
    /// <summary>
    /// Device initialization settings, filled from the JSON response by key name.
    /// </summary>
    public class InputParameters : IParameters
    {
        public int ReturnCode { get; set; }
        public int ErorCode { get; set; }
        public string ErrorDescription { get; set; }

        public string Label { get; set; }
        public string FirstCheck { get; set; }
        public string ReadyFile { get; set; }
        public string ZeroFile { get; set; }
        public int ZeroNumber { get; set; }
        public bool IsDebug { get; set; }

        public int NumberOfNights { get; set; }
        public bool SynchronizeWithPcClock { get; set; }

        public List<FileDescription> FilesList { get; set; }

        public InputParameters()
        {
            // The list starts empty so ExportFilesToDrive can loop over it even when the response
            // lists no files.
            FilesList = new List<FileDescription>();
        }
    }
}
