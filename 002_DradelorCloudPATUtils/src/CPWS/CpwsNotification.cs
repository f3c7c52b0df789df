/*
 * Sends change notifications for active subscriptions and records each outcome. SendNotifications
 * reads every subscription whose patient or study data changed since it was last notified and that
 * is due for an attempt. It sends one POST per subscription to its channel URL and passes the
 * result to UpdateSubscription. On success, UpdateSubscription moves LastNotified forward. On
 * failure, it either schedules a retry or, once the attempt limit is reached, marks the
 * subscription Error and emails administrators and providers. Unexpected exceptions are traced and
 * mailed to administrators together with the configured failure address.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using WAFdbComponents;
using Dradelor.CloudPAT.Logging.Notification;
using System.Web;

namespace Dradelor.CloudPAT.Utils.CPWS
{
    public class CpwsNotification
    {
        #region Members
        /// <summary>
        /// All settings are read from app settings when an instance is constructed; int.Parse
        /// throws for a missing or non-numeric attempt or interval setting, so construction itself
        /// fails.
        /// </summary>
        private readonly string _baseUrl = ConfigurationManager.AppSettings["baseUrl"];
        private readonly string _connectionString = ConfigurationManager.AppSettings["connectionString"];

        private readonly string _cpwsNotificationFailureEmail = ConfigurationManager.AppSettings["cpwsNotificationFailureEmail"];
        /// <summary>
        /// Compared after the failure counter is incremented: with 3, the first and second failures
        /// schedule retries and the third sets Status to Error.
        /// </summary>
        private readonly int _cpwsNotificationMaxAttempts = int.Parse(ConfigurationManager.AppSettings["cpwsNotificationMaxAttempts"]);
        /// <summary>
        /// Interpreted as milliseconds, because it is added with AddMilliseconds.
        /// </summary>
        private readonly int _cpwsNotificationRetryInterval = int.Parse(ConfigurationManager.AppSettings["cpwsNotificationRetryInterval"]);
        #endregion

        #region public
        /// <summary>
        /// All due rows are read into a list before any request is made, so the reader is closed
        /// before the per-subscription UPDATE statements run. Subscriptions are processed one after
        /// another.
        /// </summary>
        public void SendNotifications()
        {
            var resultsFromDb = new List<Subscription>();
            // The first branch covers 'Patient?' criteria and uses the patient's LastModifiedDate.
            // The second covers 'DiagnosticReport?' criteria and takes, per subscription, the
            // latest of: the lock date when one exists, else the analysis date when it is later
            // than the upload date, else the upload date. A UNION takes its column names from its
            // first SELECT, so the second branch's date is also read as LastModifiedDate. Both
            // branches skip subscriptions that have failed before until NextAttempt has passed.
            var sql = @"SELECT p.Patient, s.Subscription,  s.ChannelUrl, s.ChannelHeader, p.LastModifiedDate, s.FailedAttempts
                    FROM Patient p
                    JOIN Subscription s ON s.Patient = p.Patient
                   WHERE p.LastModifiedDate > s.LastNotified
                         AND
                         s.status = 'Active'
                         AND
                         s.Criteria LIKE 'Patient?%'
                         AND
                         (
                            s.FailedAttempts = 0
                            OR
                            s.FailedAttempts > 0 AND s.NextAttempt < GETDATE()
                         )
                   UNION
                  SELECT st.Patient, s.Subscription,  s.ChannelUrl, s.ChannelHeader
                       , MAX(CASE WHEN r.LockDate IS NOT NULL
                                       THEN r.LockDate
                                  WHEN st.AnalysisFileCreateDate IS NOT NULL AND st.AnalysisFileCreateDate > st.ZZPFileUploadDate
                                       THEN st.AnalysisFileCreateDate
                                  ELSE ZZPFileUploadDate
                             END)
                       , s.FailedAttempts
                    FROM Study st
                    JOIN Subscription s ON s.Patient = st.Patient
					     LEFT JOIN Result r ON r.Study = st.Study
                   WHERE (
                            st.ZZPFileUploadDate > s.LastNotified
                            OR
                            ISNULL(st.AnalysisFileCreateDate, '1900-01-01') > s.LastNotified
				            OR
						    ISNULL(r.LockDate, '1900-01-01') > s.LastNotified
						 )
                         AND
                         st.ZZPFileUploadDate IS NOT NULL
                         AND
                         s.status = 'Active'
                         AND
                         s.Criteria LIKE 'DiagnosticReport?%'
                         AND
                         (
                            s.FailedAttempts = 0
                            OR
                            s.FailedAttempts > 0 AND s.NextAttempt < GETDATE()
                         )
                   GROUP BY st.Patient, s.Subscription,  s.ChannelUrl, s.ChannelHeader, s.FailedAttempts
                  OPTION (RECOMPILE)";

            try
            {
                using (var dr = CommonDb.ExecuteReader(_connectionString, sql))
                {
                    while (dr.Read())
                    {
                        // LastNotified is filled with the change date, not the current time.
                        // Writing that value back on success keeps the same change out of the next
                        // round, while any later change still qualifies.
                        resultsFromDb.Add(new Subscription
                        {
                            SubscriptionId = (int)dr["Subscription"],
                            Patient = (int)dr["Patient"],
                            ChannelHeader = dr["ChannelHeader"].ToString(),
                            ChannelUrl = dr["ChannelUrl"].ToString(),
                            LastNotified = (DateTime)dr["LastModifiedDate"],
                            FailedAttempts = (int)dr["FailedAttempts"]
                        });
                    }
                }

                // TryGetRequest returns true on success, so its negation is the isError flag.
                resultsFromDb.ForEach(subscription => UpdateSubscription(subscription, !TryGetRequest(subscription)));
            }
            catch (Exception ex)
            {

                // If the query or the row reading throws, no subscription in this run is
                // processed. An exception raised while sending this email propagates to the
                // caller.
                SendEmailToAdmins(WriteExceptionToTrace(ex));
            }
        }
        #endregion

        #region privates
        /// <summary>
        /// Sends a body-less POST with the subscription's header. It returns true only for a status
        /// from 200 to 299. In every other case it returns false and leaves the reason in
        /// subscription.Error, capped at 1000 characters.
        /// </summary>
        private bool TryGetRequest(Subscription subscription)
        {
            // Enable TLS 1.0, 1.1 and 1.2 for outgoing requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            try
            {
                if (ConfigurationManager.AppSettings["traceAllRestResponses"] == "true")
                {
                    Trace.WriteLine(new TraceData(TraceCategoryEnum.Report, "Request:  " + subscription.ChannelUrl));
                    // ChannelHeader is treated as "Name: value"; only the part before the first
                    // colon is logged and the value is masked. When ChannelHeader is null, the
                    // logged name is empty.
                    var headerName = subscription.ChannelHeader?.Split(':')[0];
                    Trace.WriteLine(new TraceData(TraceCategoryEnum.Report, "Header:   " + headerName + ": ***"));
                }
                
                var webRequest = WebRequest.Create(subscription.ChannelUrl);
                webRequest.Method = "POST";
                // Headers.Add(string) requires the "name:value" form; a malformed header throws,
                // and the general catch below records that as a failed attempt.
                if (!string.IsNullOrEmpty(subscription.ChannelHeader)) webRequest.Headers.Add(subscription.ChannelHeader);

                using (var response = webRequest.GetResponse() as HttpWebResponse)
                {
                    if (ConfigurationManager.AppSettings["traceAllRestResponses"] == "true")
                    {
                        Trace.WriteLine(new TraceData(TraceCategoryEnum.Report, "Response: " + response.StatusCode));
                        Trace.Flush();
                    }

                    // statuses between 200 and 299 are good
                    if ((int)response.StatusCode >= 200 && (int)response.StatusCode <= 299)
                    {
                        return true;
                    }
                    else
                    {
                        subscription.Error = response.StatusCode.ToString();
                        return false;
                    }
                }
            }
            catch (WebException webEx)
            {
                // For protocol errors the exception carries the HTTP response. For failures such
                // as timeouts or name resolution it has none, and only the message is recorded.
                // Example: a 404 gives "Status Code: NotFound | Status Description: Not Found | "
                // followed by the exception message.
                var httpWebResponse = webEx.Response as HttpWebResponse;

                HttpStatusCode? statusCode = httpWebResponse?.StatusCode;
                string statusDescription   = httpWebResponse?.StatusDescription;
                string error = string.Empty;
                if (statusCode != null)
                {
                    error += $"Status Code: {statusCode} | ";
                }

                if (statusDescription != null)
                {
                    error += $"Status Description: {statusDescription} | ";
                }

                error += webEx.Message;

                subscription.Error = error.Length > 1000 ? error.Substring(0, 1000) : error;
                return false;
            }
            catch (Exception ex)
            {
                subscription.Error = ex.Message.Length > 1000 ? ex.Message.Substring(0, 1000) : ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps an attempt result to one of three updates. Success resets FailedAttempts and
        /// NextAttempt and advances LastNotified. A failure below the limit stores the count and
        /// NextAttempt. The final failure sets Status to Error, which drops the row from the
        /// 'Active' query. Example with a limit of 3 and an interval of 60000: a first failure
        /// stores FailedAttempts 1 and NextAttempt one minute from now.
        /// </summary>
        private void UpdateSubscription(Subscription subscription, bool isError)
        {
            // update the row
            try
            {
                bool analyzeCriticalError = false;
                string sql;
                if (isError)
                {
                    subscription.FailedAttempts++;

                    if (subscription.FailedAttempts < _cpwsNotificationMaxAttempts)
                    {
                        // The retry time comes from the application's local clock but is compared
                        // with the database's GETDATE(), so both clocks need to agree for the
                        // interval to hold.
                        var nextProcessTime = DateTime.Now.AddMilliseconds(this._cpwsNotificationRetryInterval);
                        sql = $@"UPDATE Subscription
                                SET FailedAttempts = {subscription.FailedAttempts}
                                  , NextAttempt = '{nextProcessTime:yyyy-MM-dd HH:mm:ss.fff}'
                              WHERE Subscription = {subscription.SubscriptionId}";
                    }
                    else
                    {
                        // The error text is stored only on the final failure; earlier failures
                        // update just the counter and the retry time.
                        sql = $@"UPDATE Subscription
                                    SET Status = 'Error', Error = {CommonDb.PrepSQL(subscription.Error)}
                                      , FailedAttempts = {subscription.FailedAttempts}
                                      , NextAttempt = NULL
                                  WHERE Subscription = {subscription.SubscriptionId}";
                        analyzeCriticalError = true;
                    }
                }
                else
                {
                    // last notified is set to the last change date, so this change does not come up in the next round
                    sql = $@"UPDATE Subscription
                                SET LastNotified = '{subscription.LastNotified:yyyy-MM-dd HH:mm:ss.fff}'
                                  , FailedAttempts = 0
                                  , NextAttempt = NULL
                              WHERE Subscription = {subscription.SubscriptionId}";
                }

                // Providers are emailed only after the Error update succeeds. If the update
                // throws, the catch emails administrators instead.
                CommonDb.ExecuteNonQuery(_connectionString, sql);

                // if we reached the max number of attempts without success, email the subscriber and the administrators.
                if (analyzeCriticalError)
                {
                    SendEmailToAdminsAndProviders(subscription);
                }
            }
            catch (Exception ex)
            {
                SendEmailToAdmins(WriteExceptionToTrace(ex));
            }
        }


        /// <summary>
        /// Joins the message, source and stack of the exception and of each inner exception, one
        /// per line, then traces the result. The same text is returned so it can be emailed.
        /// </summary>
        private string WriteExceptionToTrace(Exception ex)
        {
            var errMsg = "Exception: " + ex.Message + ", source: " + ex.Source + ", Stack: " + ex.StackTrace;

            var currentEx = ex;
            while (currentEx.InnerException != null)
            {
                currentEx = currentEx.InnerException;
                errMsg += "\r\nInner Exception: " + currentEx.Message + ", source: " + currentEx.Source + ", Stack: " + currentEx.StackTrace;
            }

            Trace.WriteLine(new TraceDataError(errMsg));
            Trace.Flush();

            return errMsg;

        }
        /// <summary>
        /// Recipients are the configured failure address, administrators with Notify set, and the
        /// patient's device notification email, which falls back to the office's address. UNION
        /// removes duplicates only among the queried addresses. The URL and the error are
        /// HTML-encoded because the body is sent as HTML.
        /// </summary>
        private void SendEmailToAdminsAndProviders(Subscription subscription)
        {
            var sql = @"SELECT DISTINCT Email FROM Login WHERE Role IN (SELECT Role FROM Role WHERE Role_name = 'administrator') AND Email IS NOT NULL AND Notify = 1";
            sql += @" UNION SELECT ISNULL(WP1NotificationEmail,
                          (SELECT TOP 1 WP1NotificationEmail
                             FROM Patient 
                                  JOIN Office ON Office.Office = Patient.Office
                            WHERE Patient.Patient = PatientInitDevice.Patient
                                  AND 
                                  Office.Office = Patient.Office))
                    FROM PatientInitDevice" + $@" WHERE Patient = {subscription.Patient}";
            string message = $@"We have made {subscription.FailedAttempts} attempts to notify {HttpUtility.HtmlEncode(subscription.ChannelUrl)} about a change to the following patient:<br/>"
                            + $"{this._baseUrl}wafForm.aspx?_act=Open&_tab=Patient&_for=PatientDetails&_pky={subscription.Patient}<br/>"
                            + $@"Please contact your system administrator to find out more details.<br/>The error we received is:<br/>{HttpUtility.HtmlEncode(subscription.Error)}";

            // A throw from here propagates into UpdateSubscription's catch, which then emails
            // administrators.
            SendEmail(new List<string> { this._cpwsNotificationFailureEmail }, sql, message);
        }

        private void SendEmailToAdmins(string message)
        {
            var sql = @"SELECT DISTINCT Email FROM Login WHERE Role IN (SELECT Role FROM Role WHERE Role_name = 'administrator') AND Email IS NOT NULL AND Notify=1";

            // The whole message is HTML-encoded because SendEmail always sends an HTML body.
            SendEmail(new List<string> { this._cpwsNotificationFailureEmail }, sql, HttpUtility.HtmlEncode(message));
        }

        /// <summary>
        /// Adds every non-null address returned by the query to the caller's list, then sends one
        /// HTML email to all of them. A null fallback address from the ISNULL branch is skipped.
        /// </summary>
        private void SendEmail(List<string> emails, string sql, string message)
        {
            using (var dr = CommonDb.ExecuteReader(_connectionString, sql))
            {
                while (dr.Read())
                {
                    if (dr[0] != DBNull.Value)
                    {
                        emails.Add(dr[0].ToString());
                    }
                }
            }

            var email = new EmailSender(emails.ToArray(), "CPWS Notification Error", message)
            {
                IsBodyHTML = true
            };
            email.SendMessage(true);
        }

        #endregion
    }

    /// <summary>
    /// Holds one row returned by the notification query plus the error from the latest attempt.
    /// LastNotified holds the detected change date, not the value stored in the table.
    /// </summary>
    public class Subscription
    {
        public int SubscriptionId { get; set; }
        public int Patient { get; set; }
        public string ChannelUrl { get; set; }
        public string ChannelHeader { get; set; }
        public int FailedAttempts { get; set; }
        public DateTime LastNotified { get; set; }
        public string Error { get; set; }
    }
}
