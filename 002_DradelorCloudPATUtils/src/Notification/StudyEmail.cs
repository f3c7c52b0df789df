/*
 * Emails study notices built from format strings and metastore texts. Send mails one recipient a
 * link to a single study. SendInterpreterPoolNotifications finds overdue pool results, groups them
 * by pool manager email and mails each manager one HTML table. Both take the sender host from
 * application settings and build study links the same way. Failures in the pool run are traced and
 * mailed to administrators instead of being thrown.
 */
using System;
using System.Configuration;
using System.Text;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using Dradelor.CloudPAT.Logging.Notification;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using WAFdbComponents;
using static WAFdbComponents.ConfigValues;

namespace Dradelor.CloudPAT.Utils.Notification
{
    /// <summary>
    /// Study email operations.
    /// </summary>
    public static class StudyEmail
    {
        #region Vars

        /// <summary>
        /// Cached connection string, filled on first use by GetConnectionString.
        /// </summary>
        private static string _connectionString;

        #endregion

        #region Values from DB

        /// <summary>
        /// Returns the cached value. While the appSetting is missing or empty, the cache stays
        /// empty and each call reads the configuration again.
        /// </summary>
        internal static string GetConnectionString()
        {
            if (!string.IsNullOrEmpty(_connectionString))
            {
                return _connectionString;
            }

            _connectionString = ConfigurationManager.AppSettings["connectionString"];
            return _connectionString;
        }

        #endregion

        /// <summary>
        /// Sends email to a login about a study assignment.
        /// </summary>
        public static void Send(String connectionString, String studyKey, String mailAddress, String fullName, String subject, String body, String teamSignature)
        {
            StringBuilder mailBody = new StringBuilder();
            // The body is a composite format string where {0} becomes the full name and {1} the
            // study link. Any other unescaped brace in it makes string.Format throw
            // FormatException. The signature is appended right after, with no separator.
            mailBody.Append(string.Format(body, fullName, GetStudyLink(studyKey)));
            mailBody.Append(teamSignature);

            CommonWeb.SendEmailWithWAFDefaults(
                ApplicationSettings.GetSetting("WAFEMAILPAGE_FROMHOST", null),
                mailAddress,
                string.Empty,
                string.Empty,
                subject,
                mailBody.ToString(),
                true,
                null,
                null,
                null);
        }

        /// <summary>
        /// Sends notification with list of unassigned studies to organization admins.
        /// </summary>
        public static void SendInterpreterPoolNotifications(XmlDocument metastore)
        {
            var connectionString = GetConnectionString();

            var studies = new List<UnassignedStudy>();
            // Returns one row per unreviewed pool result for each pool manager of that pool who
            // has not opted out, limited to results created more than the office's PoolTicklerDays
            // ago. Days counts calendar days since the assignment date (or the create date when
            // there is none), plus one. A result assigned three days ago gives DATEDIFF 3 and Days
            // 4; one assigned today gives 1.
            var query =
                @"  SELECT Study.Study
                         , DATEDIFF(DAY, ISNULL(Result.AssignmentDate, Result.CreateDate), GETDATE()) + 1 As Days
	                     , Login.Email
	                     , Login.FullName
                    	 , Office.Name As Office
                      FROM Result
                           JOIN InterpreterPoolLogin IPL ON IPL.InterpreterPool = Result.InterpreterPool
	                       JOIN Login ON Login.Login = IPL.Login
	                       JOIN Study ON Study.Study = Result.Study
	                       JOIN Office ON Office.Office = Study.Office
                     WHERE Result.InterpreterPool IS NOT NULL
                           AND
	                       Result.Review IS NULL
	                       AND
	                       IPL.IsPoolManager = 1
	                       AND
	                       IPL.IsOptedOut <> 1
	                       AND
	                       Result.CreateDate < DATEADD(DAY, -Office.PoolTicklerDays, GETDATE())";
            try
            {
                using (var reader = CommonDb.ExecuteReader(connectionString, query))
                {
                    while (reader.Read())
                    {
                        // The casts need Study and Days to come back as int columns; any other
                        // type throws and lands in the catch below.
                        studies.Add(new UnassignedStudy
                        {
                            Study = (int)reader["Study"],
                            Days = (int)reader["Days"],
                            Email = reader["Email"].ToString(),
                            FullName = reader["FullName"].ToString(),
                            Office = reader["Office"].ToString()
                        });
                    }
                }

                // Grouping by email gives a manager who sits in several pools a single message
                // covering all of them.
                var groupedStudies = studies.GroupBy(study => study.Email);
                foreach (var group in groupedStudies)
                {
                    var mailBodyContents = new StringBuilder();
                    // Rows are ordered by negated Days, so the oldest study comes first.
                    // SelectMany splits each formatted row into its characters, and Join with an
                    // empty separator stitches them back, giving all rows concatenated in order.
                    mailBodyContents.AppendLine("<table><tr>")
                        .AppendLine(MetastoreStrings.GetMetastoreString("DAILY_POOL_TICKLER_HEADER", metastore))
                        .AppendLine("</tr>")
                        .Append(string.Join(string.Empty, group.OrderBy(s => -s.Days).SelectMany(s => string.Format("<tr><td>{0}</td><td>{1}&nbsp;&nbsp;</td><td>{2}</td></tr>", s.Days, s.Office, GetStudyLink(s.Study.ToString())))))
                        .AppendLine("</table>");

                    var mailBody = new StringBuilder();
                    // The metastore body text receives the whole table as its format argument, and
                    // the team signature follows it.
                    mailBody.AppendLine(MetastoreStrings.GetMetastoreStringFormat("DAILY_POOL_TICKLER_BODY", mailBodyContents.ToString(), metastore))
                        .AppendLine(MetastoreStrings.GetMetastoreString("CLOUDPAT_TEAM_SIGNATURE", metastore));

                    CommonWeb.SendEmailWithWAFDefaults(
                        ApplicationSettings.GetSetting("WAFEMAILPAGE_FROMHOST", null),
                        group.First().Email,
                        string.Empty,
                        string.Empty,
                        MetastoreStrings.GetMetastoreString("DAILY_POOL_TICKLER_SUBJECT", metastore),
                        mailBody.ToString(),
                        true,
                        null,
                        null,
                        null);
                }
            }
            catch (Exception ex)
            {
                // Any failure, in the query or in one of the sends, ends the run for the remaining
                // groups; mails already sent stay sent. The error is traced and mailed to
                // administrators, and if that mail fails too, the exception leaves this method.
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }
        }

        private static string GetStudyLink(string studyKey)
        {
            // The key is appended to the base URL unescaped, so it must already be URL-safe, as a
            // numeric study id is.
            return Helpers.UrlHelper.BaseUrl() + "WAFForm.aspx?_act=shwstd&_std=" + studyKey;
        }

        private static void WriteExceptionToTrace(Exception ex, out string message)
        {
            // Collects the outermost exception, then each inner one on its own CRLF-separated line
            // with the innermost last. The text goes back through the out parameter so the caller
            // can mail the same report.
            message = "Exception: " + ex.Message + ", source: " + ex.Source + ", Stack: " + ex.StackTrace;
            var inner = ex;
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
                message = message + "\r\nInner Exception: " + inner.Message + ", source: " + inner.Source + ", Stack: " + inner.StackTrace;
            }

            Trace.WriteLine(new TraceDataError(message));
            // Flushing pushes the entry to the trace listeners at once.
            Trace.Flush();
        }

        private static void SendEmailToAdmins(string message)
        {
            var connectionString = GetConnectionString();

            var admins = new List<string>();
            // Selects the distinct non-null emails of logins whose role is named administrator and
            // whose Notify is 1.
            var query = @"SELECT DISTINCT Email FROM Login WHERE Role IN (SELECT Role FROM Role WHERE Role_name = 'administrator') AND Email IS NOT NULL AND Notify=1";
            using (var reader = CommonDb.ExecuteReader(connectionString, query))
            {
                while (reader.Read())
                {
                    admins.Add(reader[0].ToString());
                }
            }

            (new EmailSender(admins.ToArray(), "Notification Error", message) { IsBodyHTML = true }).SendMessage(true);
        }
    }

    /// <summary>
    /// Model for processing unassigned studies.
    /// </summary>
    public class UnassignedStudy
    {
        /// <summary>
        /// Study id.
        /// </summary>
        public int Study { get; set; }

        /// <summary>
        /// Login email where the study was sent to.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Login full name where the study was sent to.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Number of days when the study should be processed.
        /// </summary>
        public int Days { get; set; }

        /// <summary>
        /// Office where the study is.
        /// </summary>
        public string Office { get; set; }
    }
}
