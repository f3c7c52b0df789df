/*
 * Maps exit codes of the analysis executable to exceptions. The table keys are 0 and single bits
 * from 1 up to 0x40000000; 0x10000000 is absent, three of the bit entries map to empty text, and
 * some messages hold a {0} placeholder. checkResult accepts 0, reports -1 as a process-creation
 * failure, and passes every other code to the inherited getErrorMessage. getExitCodeAsString
 * renders codes in hex to match how the table is written.
 */
using System;
using System.Collections.Generic;
using Dradelor.CloudPAT.Utils.Helpers;

namespace Dradelor.CloudPAT.Utils.Wp.ProcessHelpers
{
    public class AnalyzerProcessHelper : ProcessHelper
    {
        public AnalyzerProcessHelper()
        {
            // The entries are set in the constructor, so each new helper gets its own dictionary
            // in the inherited errorMessages field.
            errorMessages = new Dictionary<int, string>
            {
                {0, "Successful"},
                {1, "Wrong parameters passed to analysis application."},
                {2, "Insufficient disk space for completion of the analysis."},
                {4, "Analysis results directory error"},
                {8, "Analysis cannot find patinet file"},
                {0x10, "Analysis encounter error while processing patient file"},
                {0x20, "Analysis encounter error while processing sleep study signals"}, // 32
                {0x40, "Insufficient memory for completion of the analysis."}, // 64
                {0x80, "Analysis encounter error while processing patient XML file"}, // 128
                {0x100, "Analysis encounter error while creating statistics XML file"}, // 256
                {0x200, "Error running report generator"}, // 512
                {0x400, "Analysis application has no access to source study data directory"}, //1024
                {0x800, "Analysis cannot find sleep data file"}, // 2048
                {0x1000, "Sleep data file is empty"}, // 4096
                {0x2000, "Patient file is empty"}, // 8192
                {0x4000, "Analysis application encountered error accessing source study files"}, // 16384
                {0x8000, "Analysis endcouterd error parsing sleep study files"}, // 32768
                {0x10000, "Analysis parser is not supporting the version of  sleep study data"}, // 65536
                {0x20000, "Sleep study data too short (less than 5 minutes)"}, // 131072
                {0x40000, "Analysis failed due to invalid PAT signals - sleep study data is truncated"}, // 262144
                {0x80000, "General analysis Problem"}, // 524288
                {0x100000, "General study statistics Problem"}, // 1048576
                {0x200000, "Files are missing for completing study statistics"}, // 2097152
                {0x400000, "Study statistics file not found for report generation"}, // 4194304
                {0x800000, "Source and Destination folders are the same"}, // 8388608
                {0x1000000, ""}, // 16777216
                {0x2000000, "Analysis found mismatch between sleep and patient, {0}"}, // 33554432
                {0x4000000, ""}, // 67108864
                {0x8000000, ""}, // 134217728
                {0x20000000, "Study report update and lock failed, {0}"}, // 536870912
                {0x40000000, "Study report update and lock failed, {0}"} // 1073741824
            };
        }

        public override void checkResult(int exitCode)
        {
            var fullErrorMessage = @"zzzpatanalyzereport.exe: {0}";

            switch (exitCode)
            {
                case 0:
                    break;
                // -1 is handled before any table lookup and gets a fixed message, since the table
                // has no negative keys.
                case -1:
                    throw new Exception("zzzpatanalyzereport.exe: Problem with creating process");
                // Every other code goes through getErrorMessage and throws, including codes
                // missing from the table and other negative values.
                default:
                    throw new Exception(string.Format(fullErrorMessage, getErrorMessage(exitCode)));
            }
        }

        protected override string getExitCodeAsString(int exitCode)
        {
            // Uppercase hex without a prefix: 2048 becomes "800" and 0x20000 becomes "20000",
            // while a negative code such as -2 becomes "FFFFFFFE".
            return exitCode.ToString("X");
        }
    }
}
