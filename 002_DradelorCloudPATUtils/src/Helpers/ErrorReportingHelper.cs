/*
 * Turns an exception and its chain of inner exceptions into one text message, writes it to the
 * trace listeners, and can also email it as an HTML block to administrator logins.
 * WriteExceptionToTraceAndEmailAdmins runs the two steps in order: the message built by the trace
 * step becomes the body of the email step. The only shared state is the connection string given at
 * construction, which is used just to look up recipients.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dradelor.CloudPAT.Logging.Notification;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// A helper class to report error externally.
    /// </summary>
    class ErrorReportingHelper
    {
        /// <summary>
        /// Read only by SendEmailToAdmins, to query the recipient list.
        /// </summary>
        private readonly string connectionString;

        /// <summary>
        /// Create a new error reporting helper with the given connection string.
        /// </summary>
        /// <param name="connectionString">SQL connection string.</param>
        public ErrorReportingHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Build an error message for all exceptions in the exception stack.
        /// Report the error to the trace listeners and email the WAF administrators.
        /// </summary>
        /// <param name="ex">The thrown exception.</param>
        /// <param name="subject">Error email subject</param>
        /// <param name="message">Error message built from the entire exception stack.</param>
        public void WriteExceptionToTraceAndEmailAdmins(Exception ex, string subject, out string message)
        {
            // The trace step must run first because it produces the message used as the email
            // body; if it throws, no email is attempted.
            WriteExceptionToTrace(ex, out message);
            SendEmailToAdmins(subject, message);
        }

        /// <summary>
        /// Build an error message for all exceptions in the exception stack.
        /// Report the error to the trace listeners only.
        /// </summary>
        /// <param name="ex">The thrown exception.</param>
        /// <param name="message">Error message built from the entire exception stack.</param>
        public void WriteExceptionToTrace(Exception ex, out string message)
        {
            // The outermost exception comes first, then each inner exception in order, each on a
            // new CRLF-separated line; an exception wrapping one inner exception gives two lines.
            // A null ex throws here.
            message = "Exception: " + ex.Message + ", source: " + ex.Source + ", Stack: " + ex.StackTrace;
            Exception subEx = ex;
            while (subEx.InnerException != null)
            {
                subEx = subEx.InnerException;
                message += "\r\nInner Exception: " + subEx.Message + ", source: " + subEx.Source + ", Stack: " + subEx.StackTrace;
            }
            System.Diagnostics.Trace.WriteLine(new TraceDataError(message));
            // Flush makes buffered listeners write the entry now instead of at some later point.
            System.Diagnostics.Trace.Flush();
        }

        /// <summary>
        /// Send the given subject and message to all admins of the WAF via email.
        /// </summary>
        /// <param name="subject">Email subject</param>
        /// <param name="message">Email body</param>
        public void SendEmailToAdmins(string subject, string message)
        {
            List<string> toEmails = new List<string>();
            // DISTINCT keeps an address from getting duplicate copies when several matching logins
            // share it. Only logins that have an email, have Notify=1 and hold the role named
            // administrator are selected.
            const string sql = @"SELECT DISTINCT Email FROM Login 
                                    WHERE Role IN (SELECT Role FROM Role 
                                    WHERE Role_name = 'administrator') AND Email IS NOT NULL AND Notify=1";
            using (IDataReader emailReader = CommonDb.ExecuteReader(connectionString, sql))
            {
                while (emailReader.Read())
                {
                    // If no rows match, the recipient list stays empty.
                    toEmails.Add(emailReader[0].ToString());
                }
            }

            StringBuilder messageBuilder = new StringBuilder();
            messageBuilder.Append(@"<div style='width:90%;background-color:#efeee9;border:1px solid #abaa9d;padding:10px;'>");
            messageBuilder.Append(@"<h3 style='text-align:center;border-bottom:1px solid #abaa9d;width:100%;margin-top: 0;padding-bottom: 5px;'>" + subject + "</h3>");
            messageBuilder.Append(@"<div style='width:100%;padding:10px;'>").Append(message).Append(@"</div>");
            // The timestamp sits inside an HTML comment, so it does not show in the rendered
            // email.
            messageBuilder.Append(@"<!-- " + DateTime.Now.ToString() + @"-->");
            messageBuilder.Append(@"</div>");

            // IsBodyHTML is set so that the markup built above is rendered rather than shown as
            // text.
            var email = new EmailSender(toEmails.ToArray(), subject, messageBuilder.ToString()) { IsBodyHTML = true };
            email.SendMessage(true);

        }
    }
}
