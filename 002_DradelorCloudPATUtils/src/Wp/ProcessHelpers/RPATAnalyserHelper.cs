/*
 * Builds the working folder that the external RPATAnalyser program reads, runs the program, and
 * turns its exit code into a user-facing message. PrepareAndCallAnalysis sets the order. It writes
 * SiteConfiguration.ini from the study's site settings, optionally resets the study in the
 * database, and copies report templates plus the patient and interpretation XML into the folder's
 * source subfolder. Only then does it start the analyser and wait for it to finish. Logo, sleep
 * report and signature files are taken from local folders, or downloaded from S3 when they are
 * missing locally. The connection string and date format are read from configuration once and
 * cached in static fields shared by every instance.
 */
using CommonObjects;
using Dradelor.CloudPAT.Utils.Helpers;
using Ionic.Zip;
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using WAFdbComponents;
using System.Xml.Linq;
using System.Linq;
using Dradelor.CloudPAT.Utils.Utils;

namespace Dradelor.CloudPAT.Utils.Wp.ProcessHelpers
{
    public class RPATAnalyserHelper
    {
        /// <summary>
        /// Action codes passed to the analyser on its command line, and used by CreateIniForStudy
        /// to pick the secondary report type.
        /// </summary>
        public struct AnalysisCallAction
        {
            public const string NoAnalysis = "XXX USED TO CREATE ZZP WITHOUT CALLING RPATAnalyser XXX";
            public const string AnalysisAndReport = "f";
            public const string AnalysisOnly = "o";
            public const string FinalizedReport = "r";
        }

        /// <summary>
        /// The static cache is shared by every instance and thread. An empty configured value is
        /// never cached, so it is re-read on each call.
        /// </summary>
        private static string _connectionString;
        private static string _dateFormat;

        /// <summary>
        /// PrepareAndCallAnalysis sets this only after the ini and report files are ready. If
        /// either step fails, the value from the previous run is kept.
        /// </summary>
        public int LastAnalysisRunReturnCode { get; set; }

        internal static string GetConnectionString()
        {
            if (string.IsNullOrEmpty(_connectionString))
            {
                _connectionString = ConfigurationManager.AppSettings["connectionString"];
            }

            return _connectionString;
        }

        /// <summary>
        /// The system string takes priority and the app setting is the fallback. The result is
        /// cached only once it is non-empty.
        /// </summary>
        internal static string GetDateFormat()
        {
            if (string.IsNullOrEmpty(_dateFormat))
            {
                _dateFormat = SystemStrings.GetSafeSystemString("FIELD_DISPLAYFORMAT_DATE", string.Empty);
                if (string.IsNullOrEmpty(_dateFormat)) {
                
                _dateFormat = ConfigurationManager.AppSettings["dateFormat"];
                }
            }

            return _dateFormat;
        }

        public class RPatSettings
        {
            public static string MaxAttemptsForLockout()
            {
                // Defaults are returned as strings, so callers must parse them.
                return ConfigValues.ApplicationSettings.GetSetting("maxAttemptsForLockOut") ?? "10";
            }

            public static string LockOutMinutes()
            {
                return ConfigValues.ApplicationSettings.GetSetting("lockOutMinutes") ?? "60";
            }

            public static string AnalyzerPath()
            {
                return ConfigValues.ApplicationSettings.GetSetting("analyzerPath") ?? "";
            }

            public static string RPatAnalyzerPath()
            {
                // StartAnalysisProcess appends "RPatAnalyser.exe" directly to this value, so the
                // configured path must end with a separator. Path.Combine throws if the setting is
                // absent.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigValues.ApplicationSettings.GetSetting("rPatAnalyzerPath")) ?? "";
            }
        }

        /// <summary>
        /// Runs four steps in order and stops at the first failure, leaving its reason in message.
        /// The tempFolder\source folder must already exist, because the ini file is written there
        /// before PrepareReportFilesForAnalysis creates any subfolders. On success, message is
        /// empty.
        /// </summary>
        public bool PrepareAndCallAnalysis(string tempFolder, string login, string study, string patient, string result, bool isNewStudy, string serialNumber, string pin, out string message)
        {
            //-------------------------
            // Create ini file
            //-------------------------
            if (!CreateIniForStudy(tempFolder, study, AnalysisCallAction.AnalysisAndReport, out message))
                return false;
            //message is now the AHI desat for the site
            string odiDesat = message;
            //-------------------------
            // Set up study for analysis - do it NOW so there's no problem with re-analysis eg. report modification
            //-------------------------
            if (!isNewStudy && result == null)
            {
                // Only runs for an existing study that has no result to keep.
                if (!SetUpStudyForAnalysis(login, study, out message))
                    return false;
            
            }

            //--------------------------
            // Prepare report Xml files
            //--------------------------
            if (!PrepareReportFilesForAnalysis(tempFolder, study, patient, result, true, serialNumber, pin, out message))
            {
                return false;
            }

            //-------------------------
            // Call RPATAnalyser
            //-------------------------
            LastAnalysisRunReturnCode = StartAnalysisProcess(tempFolder, login, study, AnalysisCallAction.AnalysisAndReport, false, "0", odiDesat);
            // Zero means success. -999 means the process could not be started or waited on.
            if (LastAnalysisRunReturnCode != 0)
            {
                message = GetAnalyzerErrorMessage(LastAnalysisRunReturnCode);
                return false;
            }

            // Cleared so the caller does not get the desat value left over from CreateIniForStudy.
            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Convert.ToString turns a missing row or DBNull into an empty string.
        /// </summary>
        public static string GetStudyForResult(string resultId)
        {
            return Convert.ToString(CommonDb.ExecuteScalar(RPATAnalyserHelper.GetConnectionString(),
                "SELECT TOP 1 Study FROM Result WHERE Result = " + SqlValue(resultId)));
        }

        /// <summary>
        /// ODIDesat stays null when the procedure returns no row.
        /// </summary>
        public static void GetIniParameters(string study, out string ODIDesat)
        {
            ODIDesat = null;

            using (IDataReader ir = CommonDb.ExecuteReader(RPATAnalyserHelper.GetConnectionString(),
                string.Format("EXEC sp_GetIniFileDetailsForStudy {0}", SqlValue(study))))
            {
                if (ir.Read())
                {
                    ODIDesat = ir.GetValueOrEmptyString("ODIDesat");
                }
            }
        }

        /// <summary>
        /// Writes the ini file from the first row of the site details. On success, the AHIDesat
        /// column is returned in message. On any failure it returns false with a generic message,
        /// and the details go to the trace.
        /// </summary>
        public static bool CreateIniForStudy(string tempFolder, string study, string analysisCallAction, out string message)
        {
            try
            {
                using (IDataReader ir = CommonDb.ExecuteReader(RPATAnalyserHelper.GetConnectionString(),
                    string.Format("EXEC sp_GetIniFileDetailsForStudy {0}", SqlValue(study))))
                {
                    //---------------------------
                    // Create ini file
                    //---------------------------
                    if (ir.Read())
                    {
                        using (StreamWriter sw = new StreamWriter(tempFolder + @"\source\SiteConfiguration.ini"))
                        {
                            sw.WriteLine("[AnalysisParams]");
                            // Exactly "4%" gives 1. Anything else, including an empty value or
                            // "3%", gives 0.
                            sw.WriteLine(string.Format("AHI4PercentDesat={0}", ir.GetValueOrEmptyString("AHIDesat") == "4%" ? "1" : "0"));
                            // This test is inverted compared with the AHI line: "4%" writes 0, and
                            // any other value, including empty, writes 1.
                            sw.WriteLine(string.Format("ODI3PercentDesat={0}", ir.GetValueOrEmptyString("ODIDesat") == "4%" ? "0" : "1"));
                            sw.WriteLine(string.Format("ShowAHIODI4PercentReport={0}", ir.GetBoolValue("ShowAltAHIODI") ? "1" : "0"));
                            sw.WriteLine(string.Format("CustomReportOXIPulseRateChart={0}", ir.GetBoolValue("CustomReportOXIPulseRateChart") ? "1" : "0"));
                            // The integer is written as-is, not mapped to 0/1 like the flags
                            // above.
                            sw.WriteLine(string.Format("FlagActivatePacemaker={0}", ir.GetValueOrDefault<int>("ActivatePaceMaker")));

                            sw.WriteLine();
                            sw.WriteLine("[StatisticsParams]");
                            // A value of 0 falls back to 45. For example, 30 is written as
                            // SnoreThreshold=30.
                            sw.WriteLine(string.Format("SnoreThreshold={0}", ir.GetValueOrDefault<int>("SnoreThreshold") == 0 ? "45" : ir.GetValueOrDefault<int>("SnoreThreshold").ToString()));
                            // Only "ROW" marks a non-USA site. An empty or unknown value gives
                            // USASite=1.
                            sw.WriteLine(string.Format("USASite={0}", ir.GetValueOrEmptyString("USA") == "ROW" ? "0" : "1"));
                            sw.WriteLine("TNTIndex=0");
                        
                            sw.WriteLine();
                            sw.WriteLine("[ReportParams]");
                            // Header and footer lines are left out entirely when empty, instead of
                            // being written with no value.
                            if (ir.GetValueOrEmptyString("Header1") != "")
                            {
                                sw.WriteLine("Header1=" + ir.GetValueOrEmptyString("Header1"));
                            }
                            if (ir.GetValueOrEmptyString("Header2") != "")
                            {
                                sw.WriteLine("Header2=" + ir.GetValueOrEmptyString("Header2"));
                            }
                            if (ir.GetValueOrEmptyString("Footer") != "")
                            {
                                sw.WriteLine("Footer=" + ir.GetValueOrEmptyString("Footer"));
                            }

                            // A finalized report never gets a secondary report, whatever the site
                            // setting is.
                            if (analysisCallAction == AnalysisCallAction.FinalizedReport)
                            {
                                sw.WriteLine("SecondaryReportType=0");
                            }
                            else
                            {
                                // Matching ignores case, so "HTML" gives 1. Unknown or empty
                                // values give 0.
                                switch (ir.GetValueOrEmptyString("SecondaryReport").ToLower())
                                {
                                    case "html":
                                        sw.WriteLine("SecondaryReportType=1");
                                        break;
                                    case "xls":
                                        sw.WriteLine("SecondaryReportType=2");
                                        break;
                                    case "rtf":
                                        sw.WriteLine("SecondaryReportType=3");
                                        break;
                                    default:
                                        sw.WriteLine("SecondaryReportType=0");
                                        break;
                                }
                            }

                            // A language of 0 becomes 9. For example, 3 is written as
                            // PrimaryLanguage=3.
                            sw.WriteLine(string.Format("PrimaryLanguage={0}", ir.GetValueOrDefault<int>("Language") == 0 ? "9" : ir.GetValueOrDefault<int>("Language").ToString()));

                            sw.WriteLine(string.Format("DateFormat={0}", GetDateFormat()));
                            sw.WriteLine("PDFNumberOfPages=3");

                            // Distributor logo
                            if (ir.GetValueOrEmptyString("Logo") != "")
                            {
                                // The logo file is copied into source at this point. If the copy
                                // throws, the catch below returns false.
                                sw.WriteLine("Logo=1");
                                PrepareLogoFile(ir.GetValueOrEmptyString("Logo"), tempFolder);
                            }
                            else
                            {
                                sw.WriteLine("Logo=0");
                            }

                            // Only the exact value "Imperial" selects 0. Everything else is
                            // metric.
                            sw.WriteLine(string.Format("MetricMeasurementSystem={0}", ir.GetValueOrEmptyString("Measurement") == "Imperial" ? "0" : "1"));

                            sw.WriteLine();
                            sw.WriteLine("[StudyParams]");
                            // The study flags are read as bools and written as 1 or 0.
                            sw.WriteLine(string.Format("EnableBracelet={0}", ir.GetValueOrDefault<bool>("EnableBracelet") ? "1" : "0"));
                            sw.WriteLine(string.Format("SetBraceletOn={0}", ir.GetValueOrDefault<bool>("BraceletByDefault") ? "1" : "0"));
                            sw.WriteLine(string.Format("EnableMultiNight={0}", ir.GetValueOrDefault<bool>("EnableMultiNights") ? "1" : "0"));
                            sw.WriteLine(string.Format("SynchWP200Clock={0}", ir.GetValueOrDefault<bool>("SynchWP200Clock") ? "1" : "0"));

                            sw.Close();
                        }

                        //---------------------------
                        // Return AHI Desat
                        //---------------------------
                        message = ir.GetValueOrEmptyString("AHIDesat");
                    }
                    else
                    {
                        // No site row means there is nothing to configure, so the analysis is not
                        // attempted.
                        message = "Problem retrieving site data for ini file - contact system administrator.";
                        return false;
                    }
                }
            }
            catch (Exception x)
            {
                // The detailed text is sent to the trace, then replaced with a generic message for
                // the caller.
                WriteExceptionToTrace(x, out message);

                message = "Problem creating ini file - contact system administrator.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Codes from -4 to 1 get the plain analyser message. Codes outside that range are checked
        /// against fixed cases first, then looked up in the database. For example, -5 gives the
        /// three-attempts text, while -8, 2 or -999 go to the lookup and fall back to the plain
        /// text if no message is found.
        /// </summary>
        public static string GetAnalyzerErrorMessage(int rc)
        {
            if (rc < -4 || rc > 1)
            {
                //First check special Application Manager errors
                if (rc == -5)
                {
                    return "Call to analysis for study has failed after 3 attempts.";
                }
                else if (rc == -6)
                {
                    return "Call to analysis for study has failed after 3 attempts. Please contact support, as we have not managed to notify them.";
                }
                else if (rc == -7)
                {
                    return "Call to analysis for study has failed. Please contact support, as we have not managed to notify them.";
                }
                else if (rc == -9)
                {
                    return "Processing analysis results has failed. Problem reading statistics.xml file.";
                }
                else if (rc == -10)
                {
                    return "Processing analysis results has failed. Could not upload files to server.";
                }
                else if (rc == -11)
                {
                    return "Could not update the study with the analysis results. Please contact support.";
                }
                else if (rc == -13)
                {
                    return "Tried to run analysis with AHI Desat set to 4% to comply with Medicare requirements, but failed to do so. Please contact support.";
                }
                else
                {
                    //Try error number from DB
                    string msg = new AnalyzerProcessHelper().getErrorMessage(rc);
                    return string.IsNullOrEmpty(msg) ? "RPATAnalyser failed with error " + rc.ToString() : msg;
                }
            }

            //Then go for the regular RPat errors
            return "RPATAnalyser failed with error " + rc.ToString();
        }

        /// <summary>
        /// Looks for the logo in a SleepReport folder two levels above the temp folder. If it is
        /// not there, downloads it from S3 under the same name, then copies it into source under
        /// its friendly name, overwriting any earlier copy.
        /// </summary>
        private static void PrepareLogoFile(string fileName, string targetDirectoryPath)
        {
            string filePath = targetDirectoryPath + "\\..\\..\\SleepReport\\" + fileName;
            string friendlyFileName = FileHelper.GetFriendlyFileName(fileName);

            if (!File.Exists(filePath))
            {
                string s3fileName = "SleepReport/" + fileName;
                AWSClient aws = new AWSClient();
                // filePath is passed by ref, so the copy below uses whatever path the client
                // leaves in it.
                aws.CopyFileFromS3(s3fileName, ref filePath);
            }
            File.Copy(filePath, Path.Combine(targetDirectoryPath, "source", friendlyFileName), true);
           
        }

        /// <summary>
        /// This is called with tempFolder\source\XMLReports\, so going up four levels reaches the
        /// same SleepReport folder that PrepareLogoFile uses: XMLReports to source, then to
        /// tempFolder, then two folders above it.
        /// </summary>
        private static void PrepareSleepReportFile(string fileName, string reportDirectoryPath)
        {
            string filePath = reportDirectoryPath + @"\..\..\..\..\SleepReport\" + fileName;
            string friendlyFileName = FileHelper.GetFriendlyFileName(fileName);

            if (!File.Exists(filePath))
            {
                string s3fileName = "SleepReport/" + fileName;
                AWSClient aws = new AWSClient();
                aws.CopyFileFromS3(s3fileName, ref filePath);
            }
            File.Copy(filePath, Path.Combine(reportDirectoryPath, friendlyFileName), true);
        }

        /// <summary>
        /// The study and login are passed to sp_SetUpStudyForRerun. A failure message includes the
        /// exception text.
        /// </summary>
        private static bool SetUpStudyForAnalysis(string login, string study, out string message)
        {
            try
            {
                //--------- using stored procedure ----------
                CommonDb.ExecuteNonQuery(RPATAnalyserHelper.GetConnectionString(), string.Format("EXEC sp_SetUpStudyForRerun {0}, {1}", SqlValue(study), SqlValue(login)));

                message = string.Empty;
                return true;
            }
            catch (Exception x)
            {
                message = "Could not set up study files in database before starting analysis. " + x.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies the template reports and the patient's sleep report into source\XMLReports, then
        /// writes patient.xml. When a result is given, it also writes InterpreterNotes.xml and
        /// makes sure the signature file is present locally. Any exception gives false with a
        /// generic message.
        /// </summary>
        private static bool PrepareReportFilesForAnalysis(string tempFolder, string study, string patient, string result, bool signed, string serialNumber, string pin, out string message)
        {
            message = string.Empty;
            try
            {
                // Copy reports
                string source = Path.Combine(tempFolder, "source");
                string target = Path.Combine(source, @"XMLReports\");
                string localPath = Path.Combine(RPatSettings.AnalyzerPath(), @"Reports\XMLReports\");
                // Only files directly in the templates folder are copied. Subfolders are skipped.
                var files = Directory.GetFiles(localPath);
                // This also creates source if it is missing. Existing files are overwritten by the
                // copy below.
                Directory.CreateDirectory(target);
                foreach (string file in files)
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);

                #region Patient Custom Report File

                // Copy patient's report
                var sleepReportFile = CommonDb.ExecuteScalar(GetConnectionString(),string.Format("EXEC sp_GetOfficeOrGlobalReportFile {0}", SqlValue(patient))).ToString();
                // The report file chosen by the procedure for the patient, from the office or the
                // global setting, goes next to the templates.
                PrepareSleepReportFile(sleepReportFile, target);

                #endregion

                #region Create patient.xml

                // Create patient.xml - now using with name
                string xmlPatient = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no"" ?>";
                // The first column of every row is appended in order after the declaration, so XML
                // returned over several rows is joined back together.
                using (IDataReader ir = CommonDb.ExecuteReader(GetConnectionString(), string.Format("EXEC sp_GetPatientXmlForStudy {0},{1},{2}", SqlValue(study), CommonDb.PrepSQLNull(serialNumber), CommonDb.PrepSQLNull(pin))))
                {
                    while (ir.Read())
                        xmlPatient += ir[0];

                    File.WriteAllText(Path.Combine(source, "patient.xml"), xmlPatient);
                }

                #endregion

                #region Create interpretationNotes.xml

                // Create InterpretationNotes.xml - only if re-analysing
                if (result == null)
                    return true;

                string xmlInterpretation = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no"" ?>";
                // The signature path goes inside a quoted SQL literal, so single quotes in it are
                // doubled. PrepareAndCallAnalysis always passes signed as true.
                using (IDataReader ir = CommonDb.ExecuteReader(GetConnectionString(), string.Format("EXEC sp_GetInterpreterNotesXml {0}, '{1}', '{2}'", SqlValue(result), (GetSignatureFilePathFull() ?? string.Empty).Replace("'", "''"), signed ? "signed" : "unsigned")))
                {
                    while (ir.Read())
                        xmlInterpretation += ir[0];

                    File.WriteAllText(Path.Combine(source, "InterpreterNotes.xml"), xmlInterpretation);
                }
                //Signature include logic

                string signatureIncluded = XElement.Parse(xmlInterpretation).Descendants("SignatureIncluded").Single().Value;
                // Single throws if the notes contain no SignatureIncluded element or more than
                // one, which ends in the catch. The comparison is case-sensitive.
                if (signatureIncluded != "true")
                {
                    return true;
                }
                else
                {
                    // The notes are parsed again to read SignaturePath. Single throws on zero or
                    // several matches.
                    string sigPath = XElement.Parse(xmlInterpretation).Descendants("SignaturePath").Single().Value;

                    //check for the file existance if not exit then need to download from S3

                    if (!File.Exists(sigPath))
                    {
                        // Takes the text after the last backslash. For example, C:\files\sig.png
                        // becomes Signature/sig.png. With no backslash, LastIndexOf gives -1, so
                        // pos is 0 and the whole string is used.
                        int pos = sigPath.LastIndexOf(@"\") + 1;
                        string s3fileName = "Signature/" + sigPath.Substring(pos);
                        AWSClient aws = new AWSClient();
                        // sigPath is passed by ref, so the client may rewrite it. It is not used
                        // after this point.
                        aws.CopyFileFromS3(s3fileName, ref sigPath);
                    }
                }

                #endregion

                return true;
            }
            catch (Exception x)
            {
                // The full exception chain goes to the trace, and the caller gets only this short
                // text.
                WriteExceptionToTrace(x, out message);

                message = "WP1 cannot prepare report files for analysis";
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string unless the SpecSignature field of a Login record exists, is a
        /// file field and has a save path. In that case the path is joined under the upload folder
        /// (default "files") and mapped to a server path.
        /// </summary>
        private static string GetSignatureFilePathFull()
        {
            // Create a doc for building def from
            dbRecord record = new dbRecord();
            record.Build("Login");

            // Fetch signature field obj
            Field signatureField = record.Fields.Add("SpecSignature");
            string fileName = String.Empty;

            //Check for the field type
            if (signatureField != null && signatureField.FieldType == FieldTypeEnum.file)
                fileName = signatureField.FileSavePath;

            //Map Upload path if required if only we get filename
            if (!String.IsNullOrEmpty(fileName))
                fileName = CommonWeb.MapServerPath(Path.Combine(SystemStrings.GetSafeSystemString("WAF_UPLOADPATH", "files"), fileName));

            return fileName;
        }

        /// <summary>
        /// The argument order is: folder, study, action, new-patient flag, desat, login.
        /// PrepareAndCallAnalysis passes noWait as false, so this blocks until the analyser exits
        /// and returns its exit code.
        /// </summary>
        private static int StartAnalysisProcess(string tempFolder, string login, string study, string analysisCallAction, bool noWait, string newPatient, string ahiDesat)
        {
            try
            {
                // Display the command output.
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = RPatSettings.RPatAnalyzerPath() + "RPatAnalyser.exe";
                    // Each value except the folder goes through QuoteArgument. For example, study
                    // S 1 becomes "S 1", and the "0" flag is passed unquoted.
                    p.StartInfo.Arguments = "\"" + tempFolder + "\" " + QuoteArgument(study) + " " + QuoteArgument(analysisCallAction) + " " + QuoteArgument(newPatient) + " " + QuoteArgument(ahiDesat) + " " + QuoteArgument(login);
                    p.Start();
                    if (!noWait)
                        p.WaitForExit();

                    return p.ExitCode;
                }

            }
            catch (Exception x)
            {
                string message;
                WriteExceptionToTrace(x, out message);
                // -999 is outside -4..1, so GetAnalyzerErrorMessage sends it to the database
                // lookup and then the plain fallback.
                return -999;
            }
        }

        /// <summary>
        /// Builds one message from the outer exception and every inner exception, each on its own
        /// line, and writes it to the trace. The message is also returned to the caller.
        /// </summary>
        private static void WriteExceptionToTrace(Exception ex, out string message)
        {
            message = "Exception: " + ex.Message + ", source: " + ex.Source + ", Stack: " + ex.StackTrace;
            Exception ix = ex;
            while (ix.InnerException != null)
            {
                ix = ix.InnerException;
                message += "\r\nInner Exception: " + ix.Message + ", source: " + ix.Source + ", Stack: " + ix.StackTrace;
            }
            Trace.WriteLine(new TraceDataError(message));
        }

        /// <summary>
        /// Follows the Windows command-line parsing rules. Backslashes are doubled only before a
        /// quote or the closing quote. For example, a"b\ becomes "a\"b\\". Empty and null values
        /// become "" so that they keep their place among the arguments.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";
            // Values without whitespace or quotes are returned unchanged, backslashes included.
            // For example, C:\dir\ stays as it is.
            if (value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return value;

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    // Backslashes are held back until the next character shows whether they need
                    // doubling.
                    backslashes++;
                    continue;
                }
                // Before a quote, n pending backslashes become 2n+1. For example, two backslashes
                // then " become five backslashes and the escaped quote.
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                // Pending backslashes before any other character are emitted once, unchanged, and
                // the count is reset.
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so that the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes unquoted NULL. Single quotes are doubled, so O'Brien becomes 'O''Brien'.
        /// </summary>
        private static string SqlValue(string value)
        {
            if (value == null)
                return "NULL";
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}
