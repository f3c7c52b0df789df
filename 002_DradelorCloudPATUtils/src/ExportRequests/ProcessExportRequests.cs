/*
 * Polls the ExportRequest table for requests with status 'New' and, for each one, gathers the
 * office's patients, studies and linked records touched within the request's date range, then
 * uploads them patient by patient to an FTP server through RequestUploader. ProcessNewExports
 * reads up to fifty requests and hands each to ProcessExport. ProcessExport claims a request by
 * moving it from 'New' to 'Processing', loads patients with TryGetPatients, fills in linked
 * records with the three other Try loaders, uploads, and records progress with UpdateCount. Every
 * status change is a conditional UPDATE that matches only the expected current status, and
 * failures are reported through ErrorReportingHelper. When every patient is uploaded, the
 * request's creator gets an HTML email.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Dradelor.CloudPAT.Logging.Notification;
using Dradelor.CloudPAT.Utils.ExportRequests.Models;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.Utils;
using WAFdbComponents;

// ReSharper disable InconsistentNaming

namespace Dradelor.CloudPAT.Utils.ExportRequests
{
    /// <summary>
    /// All members are static. The connection string and base path are read from app settings and
    /// kept in static fields that every method shares.
    /// </summary>
    public class ProcessExportRequests
    {
        #region Private fields
        /// <summary>
        /// Subject used for every admin error email sent from this class.
        /// </summary>
        private const string EmailSubject = "Export Request Error";

        /// <summary>
        /// Filled on the first call to GetConnectionString that finds a non-empty setting. While
        /// the setting is missing or empty, each call reads the configuration again.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Absolute base path built once by GetAppBasePath and then reused.
        /// </summary>
        private static string _appBasePath;
        #endregion

        #region Private methods
        internal static string GetConnectionString()
        {
            // Returns the stored value as soon as one exists, so the configuration is read only
            // until a non-empty value has been found.
            if (!string.IsNullOrEmpty(_connectionString))
                return _connectionString;

            // The value may be null if the "connectionString" key is absent. A null value is not
            // stored for good, so the next call tries the configuration again.
            _connectionString = ConfigurationManager.AppSettings["connectionString"];
            return _connectionString;
        }

        /// <summary>
        /// Resolves the "appBasePath" setting against the application's base directory. A relative
        /// setting such as "..\\data" therefore becomes an absolute path next to the running
        /// binaries.
        /// </summary>
        internal static string GetAppBasePath()
        {
            if (string.IsNullOrEmpty(_appBasePath))
            {
                // Path.GetFullPath collapses ".." segments left by Path.Combine. If the setting is
                // itself an absolute path, Path.Combine returns it unchanged.
                _appBasePath =
                    Path.GetFullPath(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["appBasePath"]));
            }

            return _appBasePath;
        }

        /// <summary>
        /// Entry point for one polling pass. It reads a batch of new requests into memory and then
        /// processes them one after another.
        /// </summary>
        public static void ProcessNewExports()
        {
            var connectionString = GetConnectionString();
            // Requests are buffered in this list so the reader is closed before ProcessExport
            // opens its own readers and issues updates on the same database.
            var exportRequests = new List<ExportRequestInfo>();

            // TOP 50 caps each pass at fifty requests, and any others stay 'New' for a later call.
            // The inner joins skip any request whose office or creating login row is missing.
            const string selectQuery =
                @"SELECT TOP 50
                    ExportRequest.ExportRequest
                    , Office.Office
                    , Office.Name ""OfficeName""
                    , ExportRequest.FTPServer
                    , ExportRequest.FTPUser
                    , ExportRequest.FTPPass
                    , ExportRequest.FTPPath
                    , ExportRequest.DateFrom
                    , ExportRequest.DateTo
                    , Login.FullName
                    , Login.Email
                 FROM [ExportRequest]
                      JOIN [Office]
                           ON [Office].[Office] = [ExportRequest].[Office]
                      JOIN [Login]
                           ON [Login].[Login] = [ExportRequest].[CreatedBy]
                WHERE Status = 'New'";
            // Covers reading the batch. ProcessExport catches its own exceptions, so one failing
            // request does not stop the rest of the list.
            try
            {
                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        // The int casts expect non-null integer columns. The FTP fields go through
                        // ToString, so a database null becomes an empty string rather than null.
                        var requestInfo = new ExportRequestInfo
                        {
                            ExportRequest = (int)reader["ExportRequest"],
                            Office = (int)reader["Office"],
                            OfficeName = reader["OfficeName"].ToString(),
                            FTPServer = reader["FTPServer"].ToString(),
                            FTPUser = reader["FTPUser"].ToString(),
                            FTPPass = reader["FTPPass"].ToString(),
                            FTPPath = reader["FTPPath"].ToString(),
                        };

                        var fromDate = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "DateFrom");
                        // Dates are passed on as yyyy-MM-dd strings, because TryGetPatients
                        // splices them straight into its SQL text.
                        requestInfo.DateFrom = fromDate.ToString("yyyy-MM-dd");

                        var toDate = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "DateTo");
                        // One day is added so the end date is inclusive. The patient query
                        // compares with "<", so a DateTo of the 10th becomes the 11th, and rows up
                        // to the end of the 10th still match.
                        toDate = toDate.AddDays(1);
                        requestInfo.DateTo = toDate.ToString("yyyy-MM-dd");

                        // The creator's email and name are used only for the completion message in
                        // ProcessExport.
                        requestInfo.CreatorEmail = reader["Email"].ToString();
                        requestInfo.CreatorName = reader["FullName"].ToString();

                        exportRequests.Add(requestInfo);
                    }
                }

                // Requests are handled strictly in sequence, each with its own claim, load and
                // upload steps.
                exportRequests.ForEach(t => ProcessExport(t));
            }
            catch (Exception ex)
            {
                var errorMessage = string.Empty;
                // The error message produced by the report is not stored here because no single
                // request is known at this point.
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
            }
        }

        /// <summary>
        /// Runs one request from claim to completion. Each early return leaves the status where the
        /// failing step put it: 'Error' after a failed load, or untouched when the claim itself
        /// fails.
        /// </summary>
        private static void ProcessExport(ExportRequestInfo requestInfo)
        {
            // The claim matches only while the row is still 'New'. If another run has already
            // moved it, zero rows change, UpdateStatus returns false, and this request is skipped.
            if (!UpdateStatus(requestInfo, "New", "Processing"))
            {
                return;
            }
            try
            {
                // The Try loaders set the status to 'Error' themselves when they fail, so the
                // early returns below need no further status update.
                List<PatientInfo> patients;
                if (!TryGetPatients(requestInfo, out patients))
                {
                    return;
                }
                // Records the total with zero processed. When there are no patients at all, 0
                // equals 0 and the request is marked 'Completed' immediately. The return value is
                // not checked, so processing goes on even if this update fails.
                UpdateCount(requestInfo, patients.Count);

                // int.Parse throws if the setting is missing or not a number. The catch below then
                // marks the request as 'Error'.
                var ftpRetries = int.Parse(ConfigurationManager.AppSettings["ftpConnectionRetries"]);
                // Counts from 1 because the post-increment in the loop passes the current value
                // before raising it. After the last of three uploads it passes 3 and the counter
                // ends at 4.
                var processedPatients = 1;
                var requestUploader = new RequestUploader(requestInfo, ftpRetries);
                // No folder is created and nothing is uploaded when the request matched no
                // patients.
                if (patients.Count > 0)
                {
                    requestUploader.CreateFolder();

                    foreach (var patientInfo in patients)
                    {
                        // Linked records are loaded one patient at a time, just before that
                        // patient's upload, rather than for the whole set in advance.
                        if (!TryGetPatientLinkedRecords(requestInfo, patientInfo))
                        {
                            return;
                        }

                        // Result-linked and study-linked lookups run for each StudyInfo. A study
                        // with several results has one StudyInfo per result, so it is visited once
                        // per result.
                        for (var index = 0; index < patientInfo.Studies.Count; index++)
                        {
                            // This call also initialises the comment and attachment lists to
                            // empty, which matters for studies that have no result.
                            if (!TryGetResultLinkedRecords(requestInfo, patientInfo.Studies[index]))
                            {
                                return;
                            }

                            if (!TryGetStudyLinkedRecords(requestInfo, patientInfo.Studies[index]))
                            {
                                return;
                            }
                        }

                        // When an upload fails, the request is marked 'Error' and the loop stops.
                        // Patients already uploaded stay on the server, and processedPatients
                        // stays no greater than the total, so no completion email is sent.
                        if (!requestUploader.TryUploadToFtp(patientInfo))
                        {
                            UpdateStatus(requestInfo, "Processing", "Error", "Could not upload to Ftp");
                            break;
                        }
                        // Passes the number of patients uploaded so far. When it reaches
                        // patients.Count, UpdateCount switches the status to 'Completed'.
                        UpdateCount(requestInfo, patients.Count, processedPatients++);
                    }
                }
                // True only when the loop ran to the end, or when there were no patients. Early
                // returns and the break both skip the email.
                if (processedPatients > patients.Count)
                {
                    var to = new[] { requestInfo.CreatorEmail };
                    var subject = "Export Request for Office " + requestInfo.OfficeName + " Completed";
                    // The body is HTML, so line breaks use <br>. It reports the total patient
                    // count and the FTP folder name held by the uploader.
                    var body = "Dear " + requestInfo.CreatorName + ",<br><br>" +
                               "The export request for office " + requestInfo.OfficeName + " has completed.<br>" +
                               string.Format("{0} patients were uploaded to folder '{1}' on the FTP server.<br><br>", patients.Count, requestUploader.Folder) +
                               "The CloudPAT Team";
                    new EmailSender(to, subject, body)
                    {
                        // Tells the sender the body is HTML, to match the <br> tags above.
                        IsBodyHTML = true
                    }.SendMessage(true);
                }
            }
            catch (Exception ex)
            {
                // errorMessage is filled by the helper and stored on the request by the
                // UpdateStatus call below.
                var errorMessage = string.Empty;
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
                // Moves the request from 'Processing' to 'Error'. If it has already left
                // 'Processing', for example after UpdateCount marked it 'Completed', no row
                // matches and UpdateStatus only reports that.
                UpdateStatus(requestInfo, "Processing", "Error", errorMessage);
            }
        }

        /// <summary>
        /// Loads every patient of the request's office that has any activity in the date range,
        /// together with their studies, using one joined query. Patients are built by grouping
        /// consecutive rows. On failure it reports the error, sets 'Error' and returns false.
        /// </summary>
        private static bool TryGetPatients(ExportRequestInfo requestInfo, out List<PatientInfo> patients)
        {
            var connectionString = GetConnectionString();
            // patients is assigned before the try, so callers always get a non-null list, even
            // when false is returned.
            patients = new List<PatientInfo>();

            // One row is produced for each patient, study and result combination, and the LEFT
            // JOINs keep patients without studies and studies without results.
            // StudyLastModifiedDate takes the later of the result and study modification dates,
            // and MAX ignores a null. WaitingDays counts from the result's assignment date, or its
            // creation date, up to today plus one, so a result assigned today gives 1.
            // AnalysisResponse is the newest AnalysisCall response for the study. A row passes the
            // filter when any of the six dates falls in range. If the patient's own date is in
            // range, every study row of that patient is included.
            string selectQuery =
                @"SELECT Patient.Patient
                    , Patient.ChartID
                    , Patient.CreateDate ""PtCreateDate""
                    , ISNULL(Patient.LastModifiedDate, Patient.CreateDate) ""PtLastModifiedDate""
                    , Patient.NamePrefix
                    , Patient.FirstName
                    , Patient.MiddleInitial
                    , Patient.LastName
                    , Patient.Gender
                    , Patient.DOB
                    , Patient.Coverage
                    , Patient.CustomField1
                    , Patient.CustomField2
                    , Patient.CustomField3
                    , Patient.CustomField4
                    , Patient.CustomField5
                    , Patient.Height
                    , Patient.Weight
                    , Patient.NeckCir
                    , Patient.HeightIN
                    , Patient.WeightIN
                    , Patient.NeckCirIN
                    , Patient.EpWorthScore
                    , Patient.StopBangScore
                    , Patient.AddressLine1
                    , Patient.AddressLine2
                    , Patient.City
                    , Patient.State
                    , Patient.Zip
                    , Patient.Country
                    , Patient.HomePhone
                    , Patient.WorkPhone
                    , Patient.MobilePhone
                    , Patient.Pager
                    , Patient.Email
                    , Patient.IsOptOutNotification
                    , Patient.Comments
                    , Patient.SetTime
                    , Patient.PaceMaker
                    , Study.Study
                    , Result.Result
                    , Study.CreateDate ""StudyCreateDate""
                    , (SELECT Max(v)
                          FROM (VALUES (result.LastModifiedDate), (study.LastModifiedDate))
                           AS value(v)) AS ""StudyLastModifiedDate""
                    , Provider.FullName ""ProviderName""
                    , Status.StatusName ""PatientStatusName""
                    , Insurance.Name ""InsuranceName""
                    , Study.CreateDate ""LoadDate""
                    , Study.AssignmentDate ""SentToInterpretationDate""
                    , Result.LockDate ""InterpretationLockDate""
                    , DateOfService
                    , DateOfServiceNight2
                    , DateOfServiceNight3
                    , DeviceSN
                    , CASE
                        WHEN Result.Result IS NULL THEN NULL
                        ELSE DATEDIFF(D, ISNULL(Result.AssignmentDate, Result.CreateDate), GETDATE()) + 1
                      END ""WaitingDays""
                    , RequestScript
                    , ResultStatus.StatusName ""ResultStatusName""
                    , Result.Outcome
                    , AHIDesat
                    , Recommendation
                    , Impression
                    , HWVer
                    , SWVer
                    , (SELECT AHI
                         FROM ResultValues
                        WHERE Result = Result.Result) ""AHIPercent""
                    , Interp.Login ""InterpretingPhysicianPky""
                    , Interp.SfOrOtherNumber ""InterpretingPhysicianSfNumber""
                    , Interp.FullName ""InterpretingPhysicianName""
	                , AnalysisFile
                    , ResultFile
                    , XMLFile
                    , zzpFile
                    , CASE
                        WHEN Study.Study IS NULL THEN NULL
                        ELSE (SELECT TOP 1 Response
                                FROM AnalysisCall
                               WHERE Analysiscall.Study = Study.Study
                               ORDER BY CalledOn DESC)
                      END ""AnalysisResponse""
                 FROM Patient
                      LEFT JOIN Provider
                           ON Provider.Provider = Patient.Provider
                      LEFT JOIN Status
                           ON Status.Status = Patient.Status
                      LEFT JOIN Insurance
                           ON Insurance.Insurance = Patient.Insurance
                      LEFT JOIN Study
                           ON Study.Patient = Patient.Patient
                      LEFT JOIN Result
                           ON Result.Study = Study.Study
                      LEFT JOIN Login AS ""Interp""
                           ON Interp.Login = Result.Review
                      LEFT JOIN ResultStatus
                           ON ResultStatus.ResultStatus = Result.ResultStatus"
                + string.Format(" WHERE Patient.Office = {0}", requestInfo.Office)
                +
                @"      AND
                     (
                          Patient.CreateDate >= '" + requestInfo.DateFrom + @"' AND Patient.CreateDate < '" + requestInfo.DateTo + @"'
                          OR
                          Patient.LastModifiedDate >= '" + requestInfo.DateFrom + @"' AND Patient.LastModifiedDate < '" + requestInfo.DateTo + @"'
                          OR
                          Study.CreateDate >= '" + requestInfo.DateFrom + @"' AND Study.CreateDate < '" + requestInfo.DateTo + @"'
                          OR
                          Study.LastModifiedDate >= '" + requestInfo.DateFrom + @"' AND Study.LastModifiedDate < '" + requestInfo.DateTo + @"'
                          OR
                          Result.CreateDate >= '" + requestInfo.DateFrom + @"' AND Result.CreateDate < '" + requestInfo.DateTo + @"'
                          OR
                          Result.LastModifiedDate >= '" + requestInfo.DateFrom + @"' AND Result.LastModifiedDate < '" + requestInfo.DateTo + @"'
                      )
                ORDER BY Patient.Patient, Study.DateOfService, Result.Result";
            // Because of ORDER BY Patient.Patient, all rows for one patient arrive together, which
            // the grouping below relies on.
            try
            {
                // 0 marks "no patient started yet", so the first row never flushes a null patient
                // into the list.
                var currentPatientPky = 0;
                PatientInfo patient = null;
                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        // A change of key means the previous patient's rows are finished. For
                        // example, rows for patients 5, 5 and 7 produce patient 5 with two study
                        // rows, then patient 7.
                        var patientPkyFromReader = NullSafeGetter.GetValueOrDefault<int>(reader, "Patient");
                        if (patientPkyFromReader != currentPatientPky)
                        {
                            // Skipped on the first row only, when no patient object has been built
                            // yet.
                            if (currentPatientPky != 0)
                            {
                                patients.Add(patient);
                            }
                            // Patient fields are taken from the first row of each group. The same
                            // values repeat on later rows of that patient and are not read again.
                            patient = new PatientInfo
                                {
                                    Pky = patientPkyFromReader,
                                    PatientId = reader["ChartID"].ToString(),

                                    CreateDate = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "PtCreateDate"),
                                    LastModifiedDate = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "PtLastModifiedDate"),
                                    ReferringPhysician = NullSafeGetter.GetValueOrDefault<string>(reader, "ProviderName"),
                                    Prefix = NullSafeGetter.GetValueOrDefault<string>(reader, "NamePrefix"),
                                    FirstName = NullSafeGetter.GetValueOrDefault<string>(reader, "FirstName"),
                                    MiddleInitial = NullSafeGetter.GetValueOrDefault<string>(reader, "MiddleInitial"),
                                    LastName = NullSafeGetter.GetValueOrDefault<string>(reader, "LastName"),
                                    Gender = NullSafeGetter.GetValueOrDefault<string>(reader, "Gender"),
                                    DateOfBirth = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "DOB"),
                                    Insurance = NullSafeGetter.GetValueOrDefault<string>(reader, "InsuranceName"),
                                    OtherInsurance = NullSafeGetter.GetValueOrDefault<string>(reader, "Coverage"),
                                    Status = NullSafeGetter.GetValueOrDefault<string>(reader, "PatientStatusName"),
                                    CustomField1 = NullSafeGetter.GetValueOrDefault<string>(reader, "CustomField1"),
                                    CustomField2 = NullSafeGetter.GetValueOrDefault<string>(reader, "CustomField2"),
                                    CustomField3 = NullSafeGetter.GetValueOrDefault<string>(reader, "CustomField3"),
                                    CustomField4 = NullSafeGetter.GetValueOrDefault<string>(reader, "CustomField4"),
                                    CustomField5 = NullSafeGetter.GetValueOrDefault<string>(reader, "CustomField5"),
                                    HeightMetric = NullSafeGetter.GetValueOrDefault<int?>(reader, "Height"),
                                    WeightMetric = NullSafeGetter.GetValueOrDefault<int?>(reader, "Weight"),
                                    NeckMetric = NullSafeGetter.GetValueOrDefault<int?>(reader, "NeckCir"),
                                    HeightImperial = NullSafeGetter.GetValueOrDefault<int?>(reader, "HeightIN"),
                                    WeightImperial = NullSafeGetter.GetValueOrDefault<int?>(reader, "WeightIN"),
                                    NeckImperial = NullSafeGetter.GetValueOrDefault<int?>(reader, "NeckCirIN"),
                                    EpworthScore = NullSafeGetter.GetValueOrDefault<int?>(reader, "EpWorthScore"),
                                    StopBangScore = NullSafeGetter.GetValueOrDefault<int?>(reader, "StopBangScore"),
                                    AddressLine1 = NullSafeGetter.GetValueOrDefault<string>(reader, "AddressLine1"),
                                    AddressLine2 = NullSafeGetter.GetValueOrDefault<string>(reader, "AddressLine2"),
                                    City = NullSafeGetter.GetValueOrDefault<string>(reader, "City"),
                                    State = NullSafeGetter.GetValueOrDefault<string>(reader, "State"),
                                    Zip = NullSafeGetter.GetValueOrDefault<string>(reader, "Zip"),
                                    Country = NullSafeGetter.GetValueOrDefault<string>(reader, "Country"),
                                    HomePhone = NullSafeGetter.GetValueOrDefault<string>(reader, "HomePhone"),
                                    WorkPhone = NullSafeGetter.GetValueOrDefault<string>(reader, "WorkPhone"),
                                    MobilePhone = NullSafeGetter.GetValueOrDefault<string>(reader, "MobilePhone"),
                                    Pager = NullSafeGetter.GetValueOrDefault<string>(reader, "Pager"),
                                    Email = NullSafeGetter.GetValueOrDefault<string>(reader, "Email"),
                                    NotificationOptOut = NullSafeGetter.GetValueOrDefault<bool?>(reader, "IsOptOutNotification"),
                                    Comments = NullSafeGetter.GetValueOrDefault<string>(reader, "Comments"),
                                    SyncClock = NullSafeGetter.GetValueOrDefault<bool?>(reader, "SetTime"),
                                    Pacemaker = NullSafeGetter.GetValueOrDefault<bool?>(reader, "PaceMaker"),

                                    Studies = new List<StudyInfo>()
                                };
                            // Remembered so the following rows of the same patient only add
                            // studies.
                            currentPatientPky = patientPkyFromReader;
                        }

                        // A Study that reads as 0 comes from a patient with no joined study. Such
                        // a row adds no StudyInfo but still creates the patient.
                        if (NullSafeGetter.GetValueOrDefault<int>(reader, "Study") != 0)
                        {
                            UserInfo user = null;
                            // An interpreting physician is attached only when the row has a
                            // result, so studies without a result keep a null
                            // InterpretingPhysician.
                            if (NullSafeGetter.GetValueOrDefault<int>(reader, "Result") != 0)
                            {
                                user = new UserInfo
                                    {
                                        Pky = NullSafeGetter.GetValueOrDefault<int>(reader, "InterpretingPhysicianPky"),
                                        Name = NullSafeGetter.GetValueOrDefault<string>(reader, "InterpretingPhysicianName"),
                                        SFNumber = NullSafeGetter.GetValueOrDefault<string>(reader, "InterpretingPhysicianSfNumber"),
                                    };
                            }
                            // One StudyInfo is added per row, so a study with two results appears
                            // twice, each entry with its own ResultPky and result fields.
                            patient.Studies.Add(new StudyInfo
                                {
                                    Pky = NullSafeGetter.GetValueOrDefault<int>(reader, "Study"),
                                    ResultPky = NullSafeGetter.GetValueOrDefault<int?>(reader, "Result"),

                                    CreateDate = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "StudyCreateDate"),
                                    LastModifiedDate = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "StudyLastModifiedDate"),
                                    StudyDate = NullSafeGetter.GetValueOrDefault<DateTime?>(reader, "DateOfService"),
                                    StudyDate2 = NullSafeGetter.GetValueOrDefault<DateTime?>(reader, "DateOfServiceNight2"),
                                    StudyDate3 = NullSafeGetter.GetValueOrDefault<DateTime?>(reader, "DateOfServiceNight3"),
                                    DeviceSerialNumber = NullSafeGetter.GetValueOrDefault<string>(reader, "DeviceSN"),
                                    LoadDate = NullSafeGetter.GetValueOrDefault<DateTime?>(reader, "LoadDate"),
                                    SentToInterpretationDate = NullSafeGetter.GetValueOrDefault<DateTime?>(reader, "SentToInterpretationDate"),
                                    InterpretationLockDate = NullSafeGetter.GetValueOrDefault<DateTime?>(reader, "InterpretationLockDate"),
                                    InterpretingPhysician = user,
                                    WaitingDays = NullSafeGetter.GetValueOrDefault<int?>(reader, "WaitingDays"),
                                    RequestedScript = NullSafeGetter.GetValueOrDefault<bool?>(reader, "RequestScript"),
                                    ResultStatus = NullSafeGetter.GetValueOrDefault<string>(reader, "ResultStatusName"),
                                    CategoryForStatistics = NullSafeGetter.GetValueOrDefault<string>(reader, "Outcome"),
                                    AHIDesat = NullSafeGetter.GetValueOrDefault<string>(reader, "AHIDesat"),
                                    Diagnosis = NullSafeGetter.GetValueOrDefault<string>(reader, "Impression"),
                                    Recommendation = NullSafeGetter.GetValueOrDefault<string>(reader, "Recommendation"),
                                    AHIPercent = NullSafeGetter.GetValueOrDefault<decimal>(reader, "AHIPercent"),
                                    HWVersion = NullSafeGetter.GetValueOrDefault<string>(reader, "HWVer"),
                                    AnalysisVersion = NullSafeGetter.GetValueOrDefault<string>(reader, "SWVer"),
                                    AnalysisFile = NullSafeGetter.GetValueOrDefault<string>(reader, "AnalysisFile"),
                                    ResultFile = NullSafeGetter.GetValueOrDefault<string>(reader, "ResultFile"),
                                    XMLFile = NullSafeGetter.GetValueOrDefault<string>(reader, "XMLFile"),
                                    ZzpFile = NullSafeGetter.GetValueOrDefault<string>(reader, "zzpFile"),
                                    AnalysisResponse = NullSafeGetter.GetValueOrDefault<long?>(reader, "AnalysisResponse"),
                                });
                        }
                    }
                }
                // Flushes the last patient, which the key-change check never reaches because no
                // further row follows it. With no rows at all, the key is still 0 and nothing is
                // added.
                if (currentPatientPky != 0)
                {
                    patients.Add(patient);
                }
                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = string.Empty;
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
                // Marks the request as 'Error' with the helper's message before returning false,
                // so ProcessExport can simply return.
                UpdateStatus(requestInfo, "Processing", "Error", errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Fills a patient's diseases, medications and init-device history with three separate
        /// queries. It returns false after reporting the error and setting 'Error' if any of them
        /// throws.
        /// </summary>
        private static bool TryGetPatientLinkedRecords(ExportRequestInfo requestInfo, PatientInfo patientInfo)
        {
            var connectionString = GetConnectionString();

            try
            {
                #region Disease
                // Each list is replaced with a new one before its query runs, so repeated calls do
                // not pile up duplicates, and a patient with no rows gets an empty list.
                patientInfo.Diseases = new List<string>();
                var selectQuery =
                    @"SELECT [Disease]
                       FROM [PatientDisease]"
                    + string.Format(" WHERE [Patient] = {0}", patientInfo.Pky);

                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        patientInfo.Diseases.Add(NullSafeGetter.GetValueOrDefault<string>(reader, "Disease"));
                    }
                }
                #endregion

                #region Medication
                patientInfo.Medications = new List<string>();
                selectQuery =
                    @"SELECT [Medication]
                       FROM [PatientMedication]"
                    + string.Format(" WHERE [Patient] = {0}", patientInfo.Pky);

                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        patientInfo.Medications.Add(NullSafeGetter.GetValueOrDefault<string>(reader, "Medication"));
                    }
                }
                #endregion

                #region Init device
                patientInfo.InitDevices = new List<InitDeviceInfo>();
                // CalledOn falls back to CreateDate, so a device record that was never called
                // still gets a date.
                selectQuery =
                    @"SELECT ISNULL(CalledOn, CreateDate) ""CalledOn""
                     , [SerialNumber]
                     , [PIDStatus]
                  FROM [PatientInitDevice]"
                    + string.Format(" WHERE [Patient] = {0}", patientInfo.Pky);

                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        patientInfo.InitDevices.Add(new InitDeviceInfo
                            {
                                CallDate = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "CalledOn"),
                                DeviceSerialNumber = NullSafeGetter.GetValueOrDefault<string>(reader, "SerialNumber"),
                                Status = NullSafeGetter.GetValueOrDefault<string>(reader, "PIDStatus"),
                            });
                    }
                }
                #endregion

                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = string.Empty;
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
                UpdateStatus(requestInfo, "Processing", "Error", errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Loads comments, manual-event files and physician attachments that belong to a study's
        /// result. It returns true without any query when the study has no result.
        /// </summary>
        private static bool TryGetResultLinkedRecords(ExportRequestInfo requestInfo, StudyInfo studyInfo)
        {
            #region Init lists
            // The lists are set before the early return, so studies without a result still carry
            // empty lists rather than nulls.
            studyInfo.Comments = new List<CommentInfo>();
            studyInfo.ManualEventZptFiles = new List<AttachmentInfo>();
            studyInfo.InterpretingPhysicianAttachments = new List<AttachmentInfo>();
            #endregion

            // A null ResultPky comes from a study row that had no joined result.
            if (!studyInfo.ResultPky.HasValue)
            {
                return true;
            }

            var connectionString = GetConnectionString();
            try
            {
                #region Comments
                // ResultPky is known to have a value here, so string.Format writes its number. The
                // inner join with Login drops comments whose author has no login row.
                var selectQuery =
                    @"SELECT ResultComment.CreateDate
                     , Login.FullName
                     , ResultComment.Comment
                  FROM [ResultComment]
                       JOIN [Login] ON Login.Login = ResultComment.CreatedBy"
                    + string.Format(" WHERE [Result] = {0}", studyInfo.ResultPky);

                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        studyInfo.Comments.Add(new CommentInfo
                            {
                                Date = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "CreateDate"),
                                Author = NullSafeGetter.GetValueOrDefault<string>(reader, "FullName"),
                                Comment = NullSafeGetter.GetValueOrDefault<string>(reader, "Comment"),
                            });
                    }
                }
                #endregion

                #region Manual event zpt files
                selectQuery =
                    @"SELECT ManualEventsFile.MEFileName
                     , ManualEventsFile.CreateDate
                  FROM [ManualEventsFile]"
                    + string.Format(" WHERE [Result] = {0}", studyInfo.ResultPky);

                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        studyInfo.ManualEventZptFiles.Add(new AttachmentInfo
                            {
                                Name = NullSafeGetter.GetValueOrDefault<string>(reader, "MEFileName"),
                                UploadedOn = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "CreateDate"),
                            });
                    }
                }
                #endregion

                #region Interpreting physician attachment
                // AttachedFile rows are linked by table name and key. Here 'Result' with the
                // result key selects files added during interpretation. The join drops files whose
                // uploader has no login row.
                selectQuery =
                    @"SELECT FileName
                     , FileDescription
                     , Login.FullName
                     , FileUploadDate
                  FROM [AttachedFile]
                       JOIN [Login] ON Login.Login = AttachedFile.FileUploadedBy"
                    + @" WHERE [Table_Name] = 'Result'
                       AND"
                    + string.Format("       [Table_Key] = {0}", studyInfo.ResultPky);

                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        studyInfo.InterpretingPhysicianAttachments.Add(new AttachmentInfo
                            {
                                Name = NullSafeGetter.GetValueOrDefault<string>(reader, "FileName"),
                                Description = NullSafeGetter.GetValueOrDefault<string>(reader, "FileDescription"),
                                UploadedOn = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "FileUploadDate"),
                                UploadedBy = NullSafeGetter.GetValueOrDefault<string>(reader, "FullName"),
                            });
                    }
                }
                #endregion

                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = string.Empty;
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
                // Stops this request at the first failing query. Lists filled before the failure
                // keep their rows, but the request is already marked 'Error'.
                UpdateStatus(requestInfo, "Processing", "Error", errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Loads attachments stored against the study itself, using the same AttachedFile layout as
        /// the result attachments but with 'Study' as the table name.
        /// </summary>
        private static bool TryGetStudyLinkedRecords(ExportRequestInfo requestInfo, StudyInfo studyInfo)
        {
            var connectionString = GetConnectionString();

            try
            {
                #region Provider attachment
                // Set inside the try. Unlike the result-linked lists, this list stays unset if
                // GetConnectionString throws first.
                studyInfo.ProviderAttachments = new List<AttachmentInfo>();
                // Uses the study key, not the result key. A study with several results therefore
                // gets the same provider attachments on each of its StudyInfo entries.
                var selectQuery =
                    @"SELECT FileName
                     , FileDescription
                     , Login.FullName
                     , FileUploadDate
                  FROM [AttachedFile]
                       JOIN [Login] ON Login.Login = AttachedFile.FileUploadedBy"
                    + @" WHERE [Table_Name] = 'Study'
                       AND"
                    + string.Format("       [Table_Key] = {0}", studyInfo.Pky);

                using (var reader = CommonDb.ExecuteReader(connectionString, selectQuery))
                {
                    while (reader.Read())
                    {
                        studyInfo.ProviderAttachments.Add(new AttachmentInfo
                            {
                                Name = NullSafeGetter.GetValueOrDefault<string>(reader, "FileName"),
                                Description = NullSafeGetter.GetValueOrDefault<string>(reader, "FileDescription"),
                                UploadedOn = NullSafeGetter.GetValueOrDefault<DateTime>(reader, "FileUploadDate"),
                                UploadedBy = NullSafeGetter.GetValueOrDefault<string>(reader, "FullName"),
                            });
                    }
                }
                #endregion

                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = string.Empty;
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
                UpdateStatus(requestInfo, "Processing", "Error", errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Writes the total and processed counts and derives the status from them. It only touches
        /// a row that is still 'Processing', and it reports rather than throws when the update does
        /// not hit exactly one row.
        /// </summary>
        private static bool UpdateCount(ExportRequestInfo requestInfo, int totalEntities, int processedEntities = 0)
        {
            var connectionString = GetConnectionString();
            try
            {
                // Equal counts mean the export is done. For example, total 3 with processed 1
                // stays 'Processing', and total 3 with processed 3 becomes 'Completed'. The string
                // already carries its SQL quotes.
                var status = (totalEntities == processedEntities) ? "'Completed'" : "'Processing'";
                // The status condition means counts are never written to a request that has been
                // marked 'Error' or 'Completed' in the meantime. LastModifiedDate is not changed
                // here.
                var updateQuery =
                    "UPDATE [ExportRequest]"
                    + " SET [Status] = " + status
                    + string.Format("     , [TotalEntities] = {0}", totalEntities)
                    + string.Format("     , [ProcessedEntities] = {0}", processedEntities)
                    + string.Format(" WHERE [ExportRequest] = {0}", requestInfo.ExportRequest)
                    + @"
                       AND
                       [Status] = 'Processing'";
                var res = CommonDb.ExecuteNonQuery(connectionString, updateQuery);
                // Zero rows means the request is no longer 'Processing'. The thrown exception is
                // caught just below, so callers see only false.
                if (res != 1)
                {
                    throw new Exception(string.Format("Found {0} records with status 'Processing' for ExportRequest={1}",
                                                      res, requestInfo.ExportRequest));
                }
                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = string.Empty;
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
                // Callers in this file ignore this value, so a failed count update never stops the
                // export.
                return false;
            }   
        }

        /// <summary>
        /// Moves a request from oldStatus to newStatus only if it is still in oldStatus. It can
        /// optionally store an error message and always stamps LastModifiedDate. The result is true
        /// only when exactly one row changed.
        /// </summary>
        private static bool UpdateStatus(ExportRequestInfo requestInfo, string oldStatus, string newStatus, string error = null)
        {
            var connectionString = GetConnectionString();

            try
            {
                // A null error leaves ErrorMessage untouched. Any other value, including an empty
                // error message, overwrites it.
                var errorClause = (error == null) ? string.Empty : ", [ErrorMessage] = " + CommonDb.PrepSQL(error);
                // newStatus is cut to its first 50 characters before it is written. The error
                // message is passed through CommonDb.PrepSQL without any length limit.
                var updateQuery =
                    "UPDATE [ExportRequest]"
                    + " SET [Status] = " + CommonDb.PrepSQL(newStatus.Length > 50 ? newStatus.Substring(0, 50) : newStatus) + @"
                     , [LastModifiedDate] = CURRENT_TIMESTAMP
                       " + errorClause
                    + string.Format(" WHERE [ExportRequest] = {0}", requestInfo.ExportRequest)
                    + @"
                       AND
                       [Status] = " + CommonDb.PrepSQL(oldStatus);

                // The Status condition makes this a compare-and-set. When two runs race, only the
                // one that still sees oldStatus gets a count of 1.
                var res = CommonDb.ExecuteNonQuery(connectionString, updateQuery);
                if (res != 1)
                {
                    // A count other than one, including zero after losing a race, is turned into
                    // an exception, so it is reported to admins through the catch below.
                    throw new Exception(string.Format("Found {0} records with status '{1}' for ExportRequest={2}", res, oldStatus,
                                                      requestInfo.ExportRequest));
                }
                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = string.Empty;
                new ErrorReportingHelper(GetConnectionString()).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out errorMessage);
                // Returns false after reporting. ProcessExport uses this value only for the
                // initial claim.
                return false;
            }
        }

        #endregion
    }
}
