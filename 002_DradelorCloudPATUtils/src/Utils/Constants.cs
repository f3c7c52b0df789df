/*
 * Builds the paths of three helper executables under the application's base directory and holds
 * the command-line switches passed to them. Each executable's class has a path, and may have
 * Actions that choose what it does and Inputs that precede a value. Most switches carry a space on
 * both sides so a caller can join path, switches and values by plain concatenation; the one
 * exception is noted where it occurs. Every getter recomputes its string on each call.
 */
using System;
using System.Web;

namespace Dradelor.CloudPAT.Utils.Utils
{
    public static class Constants
    {
        /// <summary>
        /// The relative paths below are appended to this value without adding a separator.
        /// </summary>
        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; } 
        }

        public static class Commands
        {
            public static class DeviceInterface
            {

                public static string PathExe
                {
                    // Backslash separators make this a Windows path.
                    get { return BaseDirectory + "API\\DeviceInterface\\DeviceInterface.exe"; }
                }

                public static class Actions
                {
                    public static string GetDeviceInfo
                    {
                        get
                        {
                            // Joining strings, e.g. PathExe + GetDeviceInfo +
                            // Inputs.DeviceDriveLetter + "E:", gives "...DeviceInterface.exe -ai
                            // -d E:", with two spaces between the switches.
                            return " -ai ";
                        }
                    }

                    public static string GetDeviceSerialNumber
                    {
                        get
                        {
                            return " -ain ";
                        }
                    }

                    public static string SetPatientInfoToDevice
                    {
                        get
                        {
                            return " -as ";
                        }
                    }

                    public static string GetStudyFromDevice
                    {
                        get
                        {
                            // This differs from GetStudyFromDeviceAndUnlockDevice below only in
                            // the trailing "n" of the switch.
                            return " -agn ";
                        }
                    }

                    public static string GetStudyFromDeviceAndUnlockDevice
                    {
                        get
                        {
                            return " -ag ";
                        }
                    }

                    public static string ChangePatientInfo
                    {
                        get
                        {
                            return " -ac ";
                        }
                    }

                    public static string GetPatientInfo
                    {
                        get
                        {
                            return " -ap ";
                        }
                    }

                    public static string UnlockDevice
                    {
                        get
                        {
                            // Unlike the other switches this one has no surrounding spaces, so the
                            // caller must add a space before appending it to a path or another
                            // value.
                            return "-al";
                        }
                    }
                }

                /// <summary>
                /// Each of these switches is followed by the value the caller appends after it.
                /// </summary>
                public static class Inputs
                {
                    public static string Source
                    {
                        get
                        {
                            // Same switch text as ZzzPatViewer's FilesPath; the switch meaning
                            // depends on the executable being run.
                            return " -f ";
                        }
                    }

                    public static string DeviceDriveLetter
                    {
                        get
                        {
                            return " -d ";
                        }
                    }

                    public static string FirstName
                    {
                        get
                        {
                            return " -fn ";
                        }
                    }

                    public static string LastName
                    {
                        get
                        {
                            return " -ln ";
                        }
                    }

                    public static string BirthDate
                    {
                        get
                        {
                            return " -dob ";
                        }
                    }

                    public static string UniquePatientId
                    {
                        get
                        {
                            return " -upid ";
                        }
                    }

                    public static string PatientId
                    {
                        get
                        {
                            // Same switch text as ZzzPatViewer's Id.
                            return " -id ";
                        }
                    }

                    public static string SynchronizeWithPcClock
                    {
                        get
                        {
                            return " -s ";
                        }
                    }

                    public static string NumberOfNights
                    {
                        get
                        {
                            return " -n ";
                        }
                    }

                    public static string SerialNumber
                    {
                        get
                        {
                            return " -sn ";
                        }
                    }

                    /// <summary>
                    /// Here "-w" takes the value; the meaning of the value is defined by the
                    /// executable.
                    /// </summary>
                    public static string RequiredDeviceType
                    {
                        get
                        {
                            return " -w ";
                        }
                    }


                }
            }



            /// <summary>
            /// Switches for the analysis executable, whose path is built the same way from
            /// BaseDirectory.
            /// </summary>
            public static class ZzzPATAnalyzeReport
            {
                public static string PathExe
                {
                    get { return BaseDirectory + "API\\webzzzPat\\zzzPATAnalyzeReport.exe"; }
                }

                /// <summary>
                /// All three actions use the same "-a" switch with a one-letter argument: a, f or
                /// o.
                /// </summary>
                public static class Actions
                {
                    public static string RunAnalysisOnly
                    {
                        get
                        {
                            return " -a a ";
                        }
                    }

                    public static string RunAnalysisAndReport
                    {
                        get
                        {
                            return " -a f ";
                        }
                    }

                    public static string RunAnalysisOnlyToGenerateAnalysisFiles
                    {
                        get
                        {
                            return " -a o ";
                        }
                    }
                }

                public static class Inputs
                {
                    public static string Source
                    {
                        get
                        {
                            // Source is " -s " here but " -f " under DeviceInterface, so the class
                            // must match the executable being launched.
                            return " -s ";
                        }
                    }

                    public static string Destination
                    {
                        get
                        {
                            // Same text as DeviceInterface's DeviceDriveLetter, with a different
                            // meaning for this executable.
                            return " -d ";
                        }
                    }
                }
            }

            public static class ZzzPatViewer
            {
                public static string PathExe
                {
                    // Reads AppDomain.CurrentDomain.BaseDirectory directly, which is the same
                    // value BaseDirectory returns.
                    get { return AppDomain.CurrentDomain.BaseDirectory + "API\\zzzPATViewer\\ZzzPatViewer.exe"; }
                }

                public static class Inputs
                {
                    public static string Id
                    {
                        get
                        {
                            return " -id ";
                        }
                    }

                    public static string FilesPath
                    {
                        get
                        {
                            return " -f ";
                        }
                    }

                    public static string Readonly
                    {
                        get
                        {
                            // A flag switch; unlike the other inputs here it is used with no value
                            // after it.
                            return " -v ";
                        }
                    }
                }
            }
        }
    }
}
