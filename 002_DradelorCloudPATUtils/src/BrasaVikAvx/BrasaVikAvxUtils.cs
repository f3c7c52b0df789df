/*
 * Matches patients from the BrasaVik AVX service to rows of the local Patient table, loads their
 * session history as compliance rows and subscribes them. CheckForNewPatients fetches recent AVX
 * ids, drops those an active manufacturer-2 row already holds, and matches the rest by date of
 * birth and names. A single match is linked by AssociateEcnWithPatient, which clears old
 * compliance and stamps the ECN and serial number. OnboardNewPatients later takes linked rows that
 * have no subscription, backfills them through BackfillData and InsertBrasaVikPatientCompliance,
 * then subscribes them. A patient stays eligible for onboarding until its subscription id is
 * written, so a failed patient comes back in later runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Dradelor.CloudPAT.Logging.Notification;
using Dradelor.CloudPAT.Utils.Models;
using Dradelor.CloudPAT.Utils.BrasaVikAvx.Classes;
using WAFdbComponents;
using System.Diagnostics;

namespace Dradelor.CloudPAT.Utils.BrasaVikAvx
{
    /// <summary>
    /// Links BrasaVik AVX patients to local Patient rows, backfills their compliance and subscribes
    /// them. Failures are traced and emailed to administrators rather than thrown, except where a
    /// method notes otherwise.
    /// </summary>
    public class BrasaVikAvxUtils
    {
        /// <summary>
        /// Read from appSettings when the instance is built, and used by every query, update and
        /// stored-procedure call below.
        /// </summary>
        private readonly string connectionString = ConfigurationManager.AppSettings["connectionString"];
        /// <summary>
        /// Login id passed to sp_UpsertBrasaVikPatient as its last argument; it is 1 unless the int
        /// constructor sets it.
        /// </summary>
        private readonly int defaultLogin = 1;

        public BrasaVikAvxUtils()
        {

        }

        /// <summary>
        /// Changes only the login id sent with sp_UpsertBrasaVikPatient; the connection string
        /// still comes from configuration.
        /// </summary>
        public BrasaVikAvxUtils(int defaultLogin)
        {
            this.defaultLogin = defaultLogin;
        }

        /// <summary>
        /// Onboards all new patients to BrasaVikAVX
        /// </summary>
        public void OnboardNewPatients()
        {
            // Each entry pairs the local Patient id with the AVX id stored in DMEDevicePatientId,
            // both read as strings. The AVX id is what the backfill and subscribe calls send as
            // the ECN.
            var patients = new List<KeyValuePair<string, string>>(); // patient:patientECN
            // Takes at most 50 rows per run: active manufacturer-2 patients with an AVX id but no
            // subscription. Success writes DMEDeviceSubscription, which drops a patient from this
            // set, so later runs take the rest and failed patients return. With no ORDER BY, the
            // database decides which 50 are taken.
            var selectStatement =
                @"SELECT TOP 50 Patient, DMEDevicePatientId FROM Patient
                WHERE DMEDeviceManufacturer = 2 AND IsDMEActive = 1 AND DMEDevicePatientId IS NOT NULL AND DMEDeviceSubscription IS NULL";
            try
            {
                // All rows are read into the list and the reader is disposed before any API call
                // or update starts.
                using (IDataReader reader = CommonDb.ExecuteReader(connectionString, selectStatement))
                {
                    while (reader.Read())
                    {
                        patients.Add(new KeyValuePair<string, string>(reader["Patient"].ToString(), reader["DMEDevicePatientId"].ToString()));
                    }
                }

                patients.ForEach(t =>
                {
                    string error;
                    // The || stops at the first failure, so a patient is not subscribed here
                    // unless its backfill succeeded, and error holds the message of whichever step
                    // failed.
                    if (!BackfillData(t.Key, t.Value, out error) || !SubscribePatient(t.Key, t.Value, out error))
                    {
                        // The text is wrapped in an exception only to reuse the trace format. The
                        // out argument overwrites error with that formatted text, which becomes
                        // the mail body, and the loop then moves on to the next patient.
                        WriteExceptionToTrace(new Exception(error), out error);
                        SendEmailToAdmins(error);
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached for a failed query or for any exception thrown inside the loop, such as
                // a float.Parse failure during backfill. The rest of the batch is then left for a
                // later run.
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }
        }

        /// <summary>
        /// Checks if there are new patients in BrasaVikAvx and associates them with Cloud PAT patient if found.
        /// </summary>
        /// <param name="daysBack"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool CheckForNewPatients(int daysBack, out string message)
        {
            // call getPatients to get most recent patient IDs
            var api = new BrasaVikAvxApi();
            List<Guid> brasaVikAvxPatients;
            if (!api.GetPatients(daysBack, out brasaVikAvxPatients))
            {
                // This short text is replaced on the next line by the full trace text, and that
                // trace text is what the caller receives.
                message = string.Concat("Could not call GetPatients: ", api.LastMessage, "(",api.LastResponse.ResponseCode.ToString(), ")");
                WriteExceptionToTrace(new Exception(message), out message);
                SendEmailToAdmins(message);
                return false;
            }

            // return patients that are not in our database
            List<Guid> newPatients;
            // On failure GetPatientsWithoutECN has already traced and mailed, and message carries
            // its trace text back to the caller together with false.
            if (GetPatientsWithoutECN(brasaVikAvxPatients, out newPatients, out message))
            {
                var sbNotificationMessage = new StringBuilder();
                // FindPatientToAssociateEcn sends its own mail and returns false on API or
                // database failures. It returns true with a non-empty message when a patient was
                // left unlinked. Both cases add a line to the batch mail, so a failure is mailed
                // twice. A linked patient returns an empty message and adds no line.
                foreach (var brasaVikAvxPatient in newPatients)
                {
                    // get the patient's details and try to find a match
                    // if found, associate a resmedavx ID with the patient, and set the module serial number
                    // output ret value
                    if (!FindPatientToAssociateEcn(brasaVikAvxPatient, out message) || !string.IsNullOrEmpty(message))
                    {
                        // The mail is sent as HTML, so the <br/> supplies the visible line break
                        // that AppendLine alone would not.
                        sbNotificationMessage.AppendLine(message + "<br/>");
                    }
                }

                // send email messages for new patients that could not be matched
                if ((newPatients.Count > 0) && (sbNotificationMessage.Length > 0))
                {
                    SendEmailToAdmins(sbNotificationMessage.ToString());
                    // Any line at all makes the batch count as partly failed. For example, 3 new
                    // ids with one unmatched give "3 new patients were processed, but not all
                    // could be added..." and false.
                    message = string.Concat(newPatients.Count.ToString(), " new patients were processed, but not all could be added. We have sent you an email with more details.");
                    return false;
                }

                // Also reached when there are no new ids, which gives "0 new patients were
                // processed successfully." and true.
                message = string.Concat(newPatients.Count.ToString(), " new patients were processed successfully.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes one compliance row per session of a single 90-day window for the given local
        /// patient. A null session list returns true with no database work. Otherwise the method
        /// also returns true, and parse or database exceptions propagate to the caller.
        /// </summary>
        public bool InsertBrasaVikPatientCompliance(string patient, ref PatientData patientData)
        {

            if (patientData.SessionData == null)
            {
                return true;
            }

            // Takes the earliest session day with its time dropped and hands it to
            // CompleteEmptyRecords before any row is inserted. For example, sessions on 3 and 5
            // March give 3 March 00:00.
            var minSessionDate = patientData.SessionData.Select(x => x.SessionDate).Min().Date;

            // One data-access object bound to this patient serves the whole window.
            var dal = new PatientComplianceData(patient);
            dal.CompleteEmptyRecords(minSessionDate);

            foreach (var sessionDatum in patientData.SessionData)
            {
                float? ahi = null;
                if (!string.IsNullOrEmpty(sessionDatum.RespEvents?.Ahi))
                {
                    // The rate has a dot as decimal separator whatever the server's culture;
                    // float.Parse throws on unparsable text, and the exception is not caught here.
                    ahi = float.Parse(sessionDatum.RespEvents.Ahi, CultureInfo.InvariantCulture);
                }

                float? ai = null;
                if (!string.IsNullOrEmpty(sessionDatum.RespEvents?.Ai))
                {
                    ai = float.Parse(sessionDatum.RespEvents.Ai, CultureInfo.InvariantCulture);
                }

                // Each row is keyed by the session's calendar day. AHI goes in the first metric
                // position, AI in the fifth and usage duration last, with the rest null. Duration
                // is null only when the session has no usage object.
                dal.Insert(sessionDatum.SessionDate.Date, ahi, null, null, null, ai, null, null, sessionDatum.Usage?.Duration);
            }

            // Called once, after every session of the window has been inserted.
            dal.UpdateIsDMEActive();

            return true;
        }

        public int GetNewPatientDays()
        {
            // TOP(1) without ORDER BY takes any one row if the item name repeats, and the stored
            // text is parsed with the current culture.
            return int.Parse(CommonDb.ExecuteScalar(connectionString, @"SELECT TOP(1) [ItemValue] FROM [SystemValue] WHERE [ItemName]='BrasaVikAvxNewPatientDays'").ToString());
        }

        /// <summary>
        /// Walks back from today in 90-day steps, collecting up to 11 windows (about 990 days),
        /// then inserts the collected windows oldest first. Nothing is written until every API call
        /// has succeeded.
        /// </summary>
        private bool BackfillData(string patient, string patientECN, out string message)
        {
            var api = new BrasaVikAvxApi();
            // Index 0 is the window nearest today, and higher indices reach further back.
            var patientDataArray = new PatientData[11];

            message = string.Empty;

            // bool.Parse throws if the setting is missing or is not true/false; the catch in
            // OnboardNewPatients then ends the batch.
            var skipIfNoDataInLast90Days = bool.Parse(ConfigurationManager.AppSettings["brasaVikAvxSkipIfNoDataInLast90Days"]);

            var curDate = DateTime.Now;
            var lastIdxWithData = -1;
            var foundData = false;
            
            for (int i = 0; i < 11; i++)
            {
                // Each call sends the ECN, 90 and curDate as yyyy-MM-dd. curDate moves back 90
                // days after every window, whether it is kept or skipped.
                if (api.GetPatientData(patientECN, 90, curDate.ToString("yyyy-MM-dd"), out patientDataArray[i]))
                {
                    if (patientDataArray[i].SessionData == null)
                    {
                        // A window with no sessions ends the walk when the setting is on or once
                        // any data has been found; otherwise empty windows before the first data
                        // are skipped. For example, with the setting off, windows 0 and 1 empty, 2
                        // to 4 filled and 5 empty, the walk stops at 5 and lastIdxWithData is 4.
                        // With the setting on and window 0 empty, nothing is inserted and the
                        // method returns true.
                        if (skipIfNoDataInLast90Days|foundData)
                        {
                            break;
                        }
                        curDate = curDate.AddDays(-90);
                        continue;
                    }

                    lastIdxWithData = i;
                    curDate = curDate.AddDays(-90);
                    foundData = true;
                    continue;
                }

                // A failed call aborts before anything is inserted, so no partial history is
                // written.
                message = string.Concat("Could not call GetPatientData: ", api.LastMessage, "(", api.LastResponse.ResponseCode.ToString(), ")");
                return false;
            }

            // Counting down from the oldest filled window to index 0 inserts history in date
            // order. Empty windows in that range have null session lists and are passed over by
            // InsertBrasaVikPatientCompliance.
            for (; lastIdxWithData >= 0; lastIdxWithData--)
            {
                if (!InsertBrasaVikPatientCompliance(patient, ref patientDataArray[lastIdxWithData]))
                {
                    message = "Could not save compliance data";
                    return false;
                }
            }

            return true;
        }

        private bool SubscribePatient(string patient, string patientECN, out string message)
        {
            var api = new BrasaVikAvxApi();
            Guid subscriptionId;
            if (api.Subscribe(patientECN, out subscriptionId))
            {
                try
                {
                    // The subscription id is stored only after the API returns it, and this column
                    // is what removes the patient from the OnboardNewPatients selection.
                    var updateSql = string.Format(
                        "UPDATE Patient SET DMEDeviceSubscription = {1} WHERE Patient={0}", patient, CommonDb.PrepSQLNull(subscriptionId.ToString()));
                    CommonDb.ExecuteNonQuery(connectionString, updateSql);

                    message = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the exception message is returned; the caller wraps it into its own
                    // trace text.
                    message = ex.Message;
                    return false;
                }
            }
            // An API failure leaves the Patient row unchanged, so the patient stays eligible for
            // the next run.
            message = string.Concat("Could not call Subscribe: ", api.LastMessage, "(", api.LastResponse.ResponseCode.ToString(), ")");
            return false;
        }

        /// <summary>
        /// Returns, in input order, the ids that no active manufacturer-2 Patient row holds. A null
        /// input counts as success and gives an empty list.
        /// </summary>
        private bool GetPatientsWithoutECN(List<Guid> allEcns, out List<Guid> newEcns, out string message)
        {
            newEcns = new List<Guid>();

            if (allEcns == null)
            {
                message = string.Empty;
                return true;
            }

            // An id held only by an inactive row, or by a row of another manufacturer, still
            // counts as new.
            var findPatientSql = @"SELECT Count(1) FROM Patient
                WHERE DMEDeviceManufacturer = 2 AND IsDMEActive = 1 AND DMEDevicePatientId = {0}";
            try
            {
                foreach (var brasaVikAvxPatient in allEcns)
                {
                    var sql = string.Format(findPatientSql, CommonDb.PrepSQL(brasaVikAvxPatient.ToString()));
                    // Runs one query per id; COUNT returns an SQL int, which is what the cast
                    // expects.
                    var patientCount = (int)CommonDb.ExecuteScalar(connectionString, sql);
                    if (patientCount == 0)
                    {
                        newEcns.Add(brasaVikAvxPatient);
                    }
                }
            }
            catch (Exception ex)
            {
                // The first failing query stops the scan. newEcns may then hold a partial list,
                // which the caller does not read when false is returned.
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
                return false;
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns false only for API or database failures, after its own trace and mail. Returns
        /// true with an empty message when the patient was linked, and true with a reason when it
        /// was not.
        /// </summary>
        private bool FindPatientToAssociateEcn(Guid ecn, out string message)
        {
            // call getpatientdetails
            var api = new BrasaVikAvxApi();
            Classes.Patient brasaVikPatient;
            if (!api.GetPatientDetails(ecn.ToString(), out brasaVikPatient))
            {
                WriteExceptionToTrace(new Exception(api.LastMessage), out message);
                SendEmailToAdmins(message);
                return false;
            }

            // The device serial is preferred; the module serial is used only when the device or
            // its serial is absent.
            var serialNo = brasaVikPatient.Prescription?.Device?.SerialNo ?? brasaVikPatient.Prescription?.Module?.SerialNo;
            if (string.IsNullOrEmpty(serialNo))
            {
                // Returning here skips the upsert, so an AVX patient without a serial is not
                // stored in the local copy either.
                message = $"No serial number included in AVX for ECN {ecn} - not imported into CloudPAT";
                return true;
            }

            try
            {
                var count = 0;
                var matchedPatient = string.Empty;

                // Candidates must share the last name and the date of birth, compared as the
                // yyyy-MM-dd of the offset date as sent. First names are compared in the loop
                // below.
                using (var reader = CommonDb.ExecuteReader(connectionString, @"SELECT Patient, FirstName " +
                                                                             " FROM Patient WHERE DOB = " + CommonDb.PrepSQL(brasaVikPatient.Dob.ToString("yyyy-MM-dd")) +
                                                                             "       AND       LastName = " + CommonDb.PrepSQLNull(brasaVikPatient.LastName)))
                {
                    while (reader.Read())
                    {
                        // First names match when they are equal ignoring case and surrounding
                        // spaces; a row with a NULL first name is never a match.
                        if (!reader.IsDBNull(1) && reader["FirstName"].ToString().ToLower().Trim() == brasaVikPatient.FirstName.ToLower().Trim())
                        {
                            count++;
                            // Keeps the last match; when the count is one, it is the only match.
                            matchedPatient = reader["Patient"].ToString();
                        }
                    }
                }

                // Links only when exactly one row with that DOB and last name has a matching first
                // name. Two rows with the same full name and DOB, for example, fall into "multiple
                // candidates".
                if ((count == 1) && !string.IsNullOrEmpty(matchedPatient))
                {
                    // When linking fails, AssociateEcnWithPatient has already mailed, and the
                    // upsert below is skipped.
                    if (!AssociateEcnWithPatient(ecn, serialNo, matchedPatient, out message))
                    {
                        return false;
                    }
                    // A linked patient leaves no line for the batch's mail.
                    message = string.Empty;
                }
                else if (string.IsNullOrEmpty(matchedPatient))
                {
                    message = $"No patient found for ECN {ecn}";
                }
                else
                {
                    message = $"Multiple patient candidates found for ECN {ecn}";
                }

                // The AVX copy is stored whether or not a match was found; a failure in it is
                // caught below and fails this patient.
                UpsertBrasaVikPatient(brasaVikPatient, serialNo);
            }
            catch (Exception ex)
            {
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
                return false;
            }

            return true;
        }

        private void UpsertBrasaVikPatient(Classes.Patient brasaVikPatient, string serialNo)
        {
            // Ids and text are quoted through PrepSQLNull, dates are reduced to yyyy-MM-dd, and
            // defaultLogin is appended as a bare number. The scalar result is ignored.
            CommonDb.ExecuteScalar(connectionString, "EXEC sp_UpsertBrasaVikPatient " +
                                                     "    " + CommonDb.PrepSQLNull(brasaVikPatient.Ecn.ToString()) +
                                                     "   , " + CommonDb.PrepSQLNull(brasaVikPatient.Org.Name) +
                                                     "   , " + CommonDb.PrepSQLNull(brasaVikPatient.FirstName) +
                                                     "   , " + CommonDb.PrepSQLNull(brasaVikPatient.LastName) +
                                                     "   , " + CommonDb.PrepSQLNull(brasaVikPatient.Email) +
                                                     "   , " + CommonDb.PrepSQLNull(brasaVikPatient.Dob.ToString("yyyy-MM-dd")) +
                                                     "   , " + CommonDb.PrepSQLNull(brasaVikPatient.SetupDate.ToString("yyyy-MM-dd")) +
                                                     "   , " + CommonDb.PrepSQLNull(serialNo) +
                                                     $"   , {defaultLogin}");
        }

        /// <summary>
        /// Runs three steps in order: delete the patient's compliance rows, write the AVX link,
        /// then mark the AVX integrator status complete. A failure in either database step returns
        /// false after tracing and mailing. The status step does not turn the result false.
        /// </summary>
        public bool AssociateEcnWithPatient(Guid ecn, string serialNo, string patient, out string message)
        {
            try
            {
                // Clearing first means that history loaded later by OnboardNewPatients is the only
                // compliance data the patient keeps. If the delete fails, the link is not written.
                var deleteBackfilledComplianceData = $"DELETE FROM PatientCompliance WHERE Patient = {CommonDb.PrepSQL(patient)}";
                CommonDb.ExecuteNonQuery(connectionString, deleteBackfilledComplianceData);
            }
            catch (Exception ex)
            {
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
                return false;
            }

            try
            {
                // associate ECN with patient and update data
                var updateSql = $"UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = {CommonDb.PrepSQLNull(ecn.ToString())}, DMEDeviceManufacturer = 2, DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = {CommonDb.PrepSQLNull(serialNo)} WHERE Patient={CommonDb.PrepSQL(patient)}";
                // DMEDeviceSubscription is left as it is, so a row where it is NULL now matches
                // the OnboardNewPatients selection.
                CommonDb.ExecuteNonQuery(connectionString, updateSql);
            }
            catch (Exception ex)
            {
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
                return false;
            }

            // set integrator status to complete
            try
            {
                // Set before the call so that a failed status update still reports the
                // association, for example "Patient associated with ECN <id>. Exception: ...".
                message = "Patient associated with ECN " + ecn;
                var api = new BrasaVikAvxApi();
                if (!api.SetIntegratorStatus(ecn.ToString()))
                {
                    string apiMessage;
                    WriteExceptionToTrace(new Exception(api.LastMessage), out apiMessage);
                    message += ". " + apiMessage;
                    SendEmailToAdmins(message);
                }
            }
            catch (Exception ex)
            {
                // The trace text is replaced by a fixed sentence, so the mail for a thrown
                // exception leaves out its details.
                WriteExceptionToTrace(ex, out message);
                message = "Patient associated with ECN " + ecn + " but could not set patient level integrator status to 'complete'";
                SendEmailToAdmins(message);
            }


            return true;
        }

        /// <summary>
        /// Writes an exception to trace
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="message"></param>
        private void WriteExceptionToTrace(Exception ex, out string message)
        {
            // For an exception that was built but never thrown, Source and StackTrace are null and
            // show as empty.
            message = $"Exception: {ex.Message}, source: {ex.Source}, Stack: {ex.StackTrace}";
            var innerEx = ex;
            // Each inner exception in the chain is appended on its own CRLF line, outermost first.
            while (innerEx.InnerException != null)
            {
                innerEx = innerEx.InnerException;
                message += $"\r\nInner Exception: {innerEx.Message}, source: {innerEx.Source}, Stack: {innerEx.StackTrace}";
            }

            Trace.WriteLine(new TraceDataError(message));
        }

        /// <summary>
        /// Sends an email to CloudPAT administrators
        /// </summary>
        /// <param name="message"></param>
        /// <param name="subject"></param>
        private void SendEmailToAdmins(string message, string subject = "BrasaVikAvx API Error")
        {
            var listEmailsTo = new List<string>();
            // Recipients are the distinct non-null emails of logins whose role is named
            // administrator and whose Notify flag is 1.
            var selectSql = "SELECT DISTINCT Email FROM Login WHERE Role IN (SELECT Role FROM Role WHERE Role_name = 'administrator') AND Email IS NOT NULL AND Notify=1";
            using (var reader = CommonDb.ExecuteReader(connectionString, selectSql))
            {
                while (reader.Read())
                {
                    listEmailsTo.Add(reader[0].ToString());
                }
            }
            // The body goes out as HTML. Exceptions from the query or the send are not caught here
            // and reach the caller.
            var msg = new EmailSender(listEmailsTo.ToArray(), subject, message) { IsBodyHTML = true };
            msg.SendMessage(true);
        }
    }
}
