/*
 * Drives the password reset, study assignment and non-compliance mail actions against the
 * connection string inherited from ActionsTest. Each test then checks two things: the SQL text
 * that Log() returns and the mail texts that Mails returns for one address. The tests expect fixed
 * ids back, such as login 31, token 71, study 901 and patient 501, and match them in those texts.
 * Record, Patient and Row build the dbRecord objects and XML result rows that the actions read. A
 * field or column name changed in the actions must be changed in those builders too.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.Models;
using Dradelor.CloudPAT.Utils.ObjectActions;
using WAFdbComponents;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Assertions such as Single and Empty count only what this test produced, so each test relies
    /// on Log and Mails holding nothing from earlier tests; within one test they keep growing,
    /// which is why Ben's count reaches 2 below.
    /// </summary>
    public class ActionsMailTests : ActionsTest
    {
        /// <summary>
        /// The mailed token is found within its 15 minutes, the secret answer checked, the new
        /// password stored and mailed, and the used token is not found again.
        /// </summary>
        [Fact]
        public void PasswordIsResetByTheMailedToken()
        {
            // The call returns true once the mail is sent; that mail is then the only one found
            // for the login's address.
            Assert.True(LoginResetTokenActions.GenerateAndSendNewToken(ConnectionString, "jdoe"));
            var mail = Mails("jdoe@clinic.test").Single();
            Assert.Contains("Subject: CloudPAT password reset", mail);
            // Takes the 36-character token from the __pwtok value of the reset link; if the link
            // format changes, group 1 is empty and every later lookup with it fails.
            var token = Regex.Match(mail, @"<a href=""http://127\.0\.0\.1/cloudpat/ResetPwd\.aspx\?__pwtok=([0-9a-f-]{36})"">").Groups[1].Value;
            var log = Log();
            // The login id is matched in upper case, so 'jdoe' finds the row whatever case was
            // typed.
            Assert.Contains("WHERE UPPER(Login_Id) = 'JDOE'", log);
            // Any open token of login 31 is marked used before the new one is inserted, so a login
            // never holds two unused tokens; the insert must carry the mailed token with Used = 0.
            Assert.Matches(@"UPDATE LoginResetToken SET Used = 1, LastModifiedDate = '[0-9T:-]+' WHERE Login = 31 AND Used = 0", log);
            Assert.Matches(@"INSERT LoginResetToken[^;]*\( 31\s+, '[0-9T:-]+'\s+, '[0-9T:-]+'\s+, '" + token + @"'\s+, 0\)", log);

            // The lookup needs both the token and the login id; the returned object carries its
            // own Id and the loaded Login row.
            var reset = LoginResetTokenActions.GetLoginResetToken(ConnectionString, token, "jdoe");
            Assert.Equal(71, reset.Id);
            // Reads the lower bound on CreateDate from the lookup's SQL and parses it with the
            // invariant culture; a lookup at 10:15 must use about 10:00.
            var since = DateTime.Parse(Regex.Match(Log(), @"LoginResetToken\.CreateDate > '([^']+)'").Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange((DateTime.Now - since).TotalMinutes, 14.9, 15.1);
            Assert.True(LoginActions.IsSecretAnswerValid(reset, "Blue"));
            Assert.False(LoginActions.IsSecretAnswerValid(reset, "Red"));

            // The new hash and salt are set on the Login loaded with the token, and SetNewPassword
            // writes that object; the values only have to appear as text in the UPDATE.
            reset.Login.Authentication = "new-hash";
            reset.Login.Salt = "new-salt";
            Assert.True(LoginActions.SetNewPassword(ConnectionString, reset.Login));
            Assert.True(LoginResetTokenActions.UseLoginResetToken(ConnectionString, reset.Id));
            // SetNewPasswordNotify returns nothing, so the changed-password mail checked at the
            // end is the only sign it ran.
            LoginActions.SetNewPasswordNotify(reset.Login.Email);
            Assert.Null(LoginResetTokenActions.GetLoginResetToken(ConnectionString, token, "jdoe"));

            log = Log();
            // The .* parts let other columns be set after Authentication and after Salt without
            // breaking the match.
            Assert.Matches(@"UPDATE Login\s+SET Authentication = 'new-hash'.*, Salt = 'new-salt'.* WHERE Login = 31", log);
            Assert.Matches(@"UPDATE LoginResetToken\s+SET Used = 1 WHERE LoginResetToken = 71", log);
            Assert.Single(Mails("jdoe@clinic.test"), m => m.Contains("Subject: CloudPAT password changed"));
        }

        /// <summary>
        /// An unknown login gets no token and no mail, but the same answer after the same kind of
        /// wait; a token that cannot be mailed is reported to the administrators; a secret answer
        /// stored without salt is compared ignoring case.
        /// </summary>
        [Fact]
        public void UnknownLoginGetsNoTokenAndUnmailableTokenIsReported()
        {
            // The call for an unknown login may not return in under 2000 ms, and it must run no
            // LoginResetToken SQL at all.
            var watch = Stopwatch.StartNew();
            Assert.True(LoginResetTokenActions.GenerateAndSendNewToken(ConnectionString, "nobody"));
            Assert.True(watch.ElapsedMilliseconds >= 2000);
            Assert.DoesNotContain("LoginResetToken", Log());

            // For 'badmail' the send fails; the call returns false and the error goes to the
            // administrators in place of the user.
            Assert.False(LoginResetTokenActions.GenerateAndSendNewToken(ConnectionString, "badmail"));
            Assert.Contains("Subject: Error in GenerateAndSendNewToken", Mails("admin1@cloudpat.test").Single());

            // Built in memory, so IsSecretAnswerValid needs no connection here; the empty
            // SecretASalt selects the unsalted comparison.
            var plain = new LoginResetToken { Login = new Login { SecretA = "Blue", SecretASalt = "" } };
            Assert.True(LoginActions.IsSecretAnswerValid(plain, "BLUE"));
        }

        /// <summary>
        /// A failed token lookup is written to the trace and mailed to every administrator.
        /// </summary>
        [Fact]
        public void AnErrorIsTracedAndMailedToTheAdministrators()
        {
            // The listener is attached only around the failing call and removed in finally, so a
            // failed assertion cannot leave it on the process-wide Trace.Listeners for later
            // tests.
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                // The login 'broken' makes the lookup fail inside with a cast error;
                // GetLoginResetToken returns null in place of throwing.
                Assert.Null(LoginResetTokenActions.GetLoginResetToken(ConnectionString, "any", "broken"));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // The trace line has the form "Error: Exception: <message>, source: ".
            Assert.Contains("Error: Exception: Specified cast is not valid., source: ", trace.ToString());
            var mail = Mails("admin1@cloudpat.test").Single();
            // One mail names both administrators in To, so it is found under admin1 alone.
            Assert.Contains("To: admin1@cloudpat.test, admin2@cloudpat.test", mail);
            Assert.Contains("Subject: Error in GetLoginResetToken", mail);
            // The body wraps the heading and the message in fixed inline HTML, so any change to
            // that markup breaks this match.
            Assert.Contains(">Error in GetLoginResetToken</h3><div style='width:100%;padding:10px;'>Exception: Specified cast is not valid.", mail);
        }

        /// <summary>
        /// A study assigned from a pool is mailed to its reviewer with the link to the study.
        /// </summary>
        [Fact]
        public void AssignedStudyIsMailedToTheReviewer()
        {
            string message;
            // The arguments 801, 55, 12 and false reach sp_AssignResultInterpreterPoolLogin in
            // that order, with false written as 0; the result text comes back through message.
            Assert.True(StudyActions.AssignResultInterpreterPoolLogin(ConnectionString, 801, 55, 12, false, out message));

            Assert.Equal("The study was assigned.", message);
            Assert.Contains("EXEC sp_AssignResultInterpreterPoolLogin 801, 55, 12, 0", Log());
            var mail = Mails("ada@clinic.test").Single();
            Assert.Contains("Subject: CloudPAT: a study was assigned to you", mail);
            // The link names study 901 although 801 was passed, so the mail uses the study key
            // that comes back from the database, not the argument.
            Assert.Contains("<p>Dear Dr. Ada Reviewer,</p><p>a study waits for your interpretation: <a href=\"http://127.0.0.1/cloudpat/WAFForm.aspx?_act=shwstd&_std=901\">", mail);
            Assert.Contains("<p>The CloudPAT Team</p>", mail);
        }

        /// <summary>
        /// A pool set on a study is mailed to the pool and the former reviewer; a changed result
        /// reviewer is mailed to the new and the former one.
        /// </summary>
        [Fact]
        public void ReviewerOrPoolChangeOnSaveIsMailed()
        {
            var study = Record("902", "12");
            // Review was 45 and is now empty, while InterpreterPool becomes 3; this yields Review
            // = NULL in the UPDATE, with the CASE choosing 3.
            study.Fields.Add("Review").OriginalValue = "45";
            study.Fields.Add("InterpreterPool").Value = "3";
            StudyActions.HandleStudyReviewerChange(ref study);

            // AssignmentDate is empty in the record, so ISNULL falls back to GETDATE(); the flag 1
            // = 1 makes the CASE write the new pool.
            Assert.Contains("UPDATE Study SET Review = NULL, InterpreterPool = CASE WHEN 1 = 1 THEN 3 ELSE InterpreterPool END, AssignmentDate = ISNULL(NULL, GETDATE()), LastModifiedBy = 12", Log());
            // Each pool member, pool1 and pool2, gets its own mail, and Ben, the former reviewer
            // 45, gets the unassignment mail.
            Assert.Contains("_std=902", Mails("pool1@clinic.test").Single());
            Assert.Single(Mails("pool2@clinic.test"));
            Assert.Contains("Subject: CloudPAT: a study is no longer assigned to you", Mails("ben@clinic.test").Single());

            var result = Record("7002", "12");
            var review = result.Fields.Add("Review");
            review.OriginalValue = "45";
            review.Value = "44";
            // Reviewer 45 becomes 44 on result 7002 of study 902. Ada (44) gets the assignment
            // mail and Ben (45) his second mail, while the flag 0 = 1 keeps InterpreterPool
            // unchanged.
            StudyActions.HandleResultReviewerChange(ref result, "902");

            Assert.Contains("UPDATE Result SET Review = 44, InterpreterPool = CASE WHEN 0 = 1 THEN NULL ELSE InterpreterPool END", Log());
            Assert.Contains("Subject: CloudPAT: a study was assigned to you", Mails("ada@clinic.test").Single());
            Assert.Equal(2, Mails("ben@clinic.test").Count);
            // ErrorText stays null when the handler succeeds.
            Assert.Null(result.ErrorText);
        }

        /// <summary>
        /// The procedures' error codes come back as messages, and a study without analysis gets no mail.
        /// </summary>
        [Fact]
        public void ErrorCodesBecomeMessagesAndUnanalysedStudiesGetNoMail()
        {
            string message;
            // Studies 802 and 803 come back from the database with error codes; each call returns
            // false and gives the text for its code through message.
            Assert.False(StudyActions.ReleaseResult(ConnectionString, 802, 12, true, out message));
            Assert.Equal("The study cannot be released.", message);
            Assert.False(StudyActions.PullResult(ConnectionString, 803, 12, out message));
            Assert.Equal("The study cannot be assigned to this interpreter.", message);
            // Study 804 is assigned with true as the last argument, and the call still succeeds
            // without sending any mail.
            Assert.True(StudyActions.AssignResultInterpreterPoolLogin(ConnectionString, 804, 55, 12, true, out message));
            Assert.Empty(Mails("ada@clinic.test"));
        }

        /// <summary>
        /// The non-compliance mail of one patient record is filled from the office's template and
        /// the patient's last sent date stored.
        /// </summary>
        [Fact]
        public void NonComplianceMailGoesToOnePatient()
        {
            // Patient("12") means 12 of 30 nights reached 4 hours, leaving 18 short nights, so
            // every check before sending passes.
            var helper = new NonComplianceEmailHelper(Patient("12"));

            Assert.True(helper.SendNonComplianceEmail());
            Assert.Equal(NonComplianceEmailHelper.ResultType.SENT, helper.Result);
            var mail = Mails("ann@patients.test").Single();
            Assert.Contains("From: paula@clinic.test", mail);
            Assert.Contains("Subject: Your CPAP use", mail);
            // The template is filled from the record: prefix and name, the day count, both period
            // dates as stored, the average hours, the sender's FULLNAME and the office's
            // DisplayValue, not its id.
            Assert.Contains("Dear Ms. Ann Lee, you used your CPAP 4 hours or more on 12 of the 30 days from 04/09/2024 to 05/08/2024 (3.5 hours a night). Dr. Paula Provider, Riverside Sleep Clinic", mail);
            var log = Log();
            // The template is taken for notification type 1 and either this office or no office.
            Assert.Contains("WHERE NotificationType = 1 AND (Office = 12 OR Office IS NULL)", log);
            // The sent date is set from the database clock only after the mail goes out.
            Assert.Contains("UPDATE Patient SET LastSentNonComplianceEmail = GETDATE() WHERE Patient = 501", log);
        }

        /// <summary>
        /// The checks before a non-compliance mail each stop it with their own result.
        /// </summary>
        [Theory]
        [InlineData("12", "", NonComplianceEmailHelper.ResultType.MISSING_FIRST_NAME_OR_PREFIX)]
        [InlineData("N/A", "Ann", NonComplianceEmailHelper.ResultType.FEWER_THAN_30_DAYS)]
        [InlineData("21", "Ann", NonComplianceEmailHelper.ResultType.FEWER_THAN_10_DAYS_UNDER_FOUR_HOURS)]
        public void NonComplianceMailNeedsANameAndThirtyDaysWithTenShortNights(string daysOver4Hours, string name, NonComplianceEmailHelper.ResultType expected)
        {
            // 'N/A' gives no usable day count; 21 of 30 leaves 9 short nights, one fewer than the
            // 10 needed.
            var record = Patient(daysOver4Hours);
            // NamePrefix and FirstName receive the same value, so an empty name clears both in one
            // step.
            record.Fields["NamePrefix"].Value = record.Fields["FirstName"].Value = name;
            var helper = new NonComplianceEmailHelper(record);

            // Nothing is mailed, and Result names the check that stopped the mail.
            Assert.False(helper.SendNonComplianceEmail());
            Assert.Equal(expected, helper.Result);
            Assert.Empty(Mails("ann@patients.test"));
        }

        /// <summary>
        /// Every row of the widget search is mailed as its checks allow, with the patient's
        /// compliance read from the database, and the search is sent back with the counts.
        /// </summary>
        [Fact]
        public void NonComplianceMailGoesToEveryRowOfTheWidgetSearch()
        {
            // ResubmitSearchURL is the base of the redirect that PostProcessResults adds. The
            // Profile gives the signer name: here the mail comes from the no-reply address, signed
            // Alex Admin.
            var find = new dbFind { ConnectionString = ConnectionString, ResubmitSearchURL = "WAFForm.aspx?_act=Query&_sea=PatientByWidgetSearch" };
            find.Profile["ROLE_NAME"] = "Administrator";
            find.Profile["FULLNAME"] = "Alex Admin";
            var doc = new XmlDocument();
            // Four rows: 511 Carl can be mailed, 512 has no address, 513 Dana opted out, and 514
            // Eve was already sent one today; only Carl receives mail.
            doc.LoadXml("<PAGE><RESULTS>" + Row(511, "carl@patients.test", "0", "") + Row(512, "", "0", "") + Row(513, "dana@patients.test", "1", "")
                + Row(514, "eve@patients.test", "0", DateTime.Now.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture)) + "</RESULTS><Profile /></PAGE>");

            // Both arguments are passed by ref, and the helper adds a REDIRECT node to the page
            // before Profile.
            new NonComplianceEmailHelper().PostProcessResults(ref find, ref doc);

            // The counts are appended as _nceres and compared as one exact string, so any change
            // to their order or number breaks this test.
            Assert.Equal("WAFForm.aspx?_act=Query&_sea=PatientByWidgetSearch&_nceres=[1,1,1,0,0,0,0,1,0]", doc.SelectSingleNode("/PAGE/REDIRECT[following-sibling::Profile]").InnerText);
            var mail = Mails("carl@patients.test").Single();
            Assert.Contains("From: noreply@cloudpat.test", mail);
            // Carl's compliance figures are not columns of the row, so they come from the database
            // for patient 511; the signer is the FULLNAME of the search's profile.
            Assert.Contains("Dear Carl Diaz, you used your CPAP 4 hours or more on 12 of the 30 days from 04/09/2024 to 05/08/2024 (3.5 hours a night). Alex Admin, Riverside Sleep Clinic", mail);
            Assert.Empty(Mails("dana@patients.test").Concat(Mails("eve@patients.test")));
            // Row 514 still reaches a call with @Patient = 514 in the log, even though Eve gets no
            // mail.
            Assert.Contains("@Patient = 514", Log());
        }

        /// <summary>
        /// Keys the record by key and sets LOGIN in its Profile; AssignmentDate is added empty,
        /// which the reviewer handlers write as NULL.
        /// </summary>
        private static dbRecord Record(string key, string login)
        {
            var record = new dbRecord { ConnectionString = ConnectionString, PrimaryKeyValue = key };
            record.Profile["LOGIN"] = login;
            record.Fields.Add("AssignmentDate");
            return record;
        }

        /// <summary>
        /// Patient 501 at office 12, edited by login 12 acting as a provider; only
        /// DaysOver4HoursLast30Days differs between callers.
        /// </summary>
        private static dbRecord Patient(string daysOver4Hours)
        {
            var record = Record("501", "12");
            record.Profile["ROLE_NAME"] = "Provider";
            record.Profile["FULLNAME"] = "Dr. Paula Provider";
            record.Profile["LOGINEMAIL"] = "paula@clinic.test";
            var values = new[]
            {
                "Office", "12", "NamePrefix", "Ms.", "FirstName", "Ann", "MiddleInitial", "", "LastName", "Lee", "NameSuffix", "",
                "Email", "ann@patients.test", "DaysOver4HoursLast30Days", daysOver4Hours, "AvgUsageHoursLast30Days", "3.5",
                "ComplianceGroup_StartOf30DayPeriod", "04/09/2024", "ComplianceGroup_LastConnectionDate", "05/08/2024",
                "IsOptOutNotification", "0", "LastSentNonComplianceEmail", ""
            };
            // values holds name-value pairs, so i steps by 2: values[i] is the field name and
            // values[i + 1] its value, and an odd length would throw.
            for (var i = 0; i < values.Length; i += 2)
            {
                record.Fields.Add(values[i]).Value = values[i + 1];
            }
            // Mails show the office by this DisplayValue, not by its id 12.
            record.Fields["Office"].DisplayValue = "Riverside Sleep Clinic";
            return record;
        }

        /// <summary>
        /// Keys the row by patient and uses the capitalised local part of the address as first
        /// name: "carl@..." gives "Carl", and an empty address gives an empty name.
        /// </summary>
        private static string Row(int patient, string email, string optOut, string lastSent)
        {
            var first = email.Split('@')[0];
            var values = new[] { "OfficeId", "12", "NamePrefix", "", "FirstName", first.Length > 0 ? char.ToUpper(first[0]) + first.Substring(1) : "",
                "MiddleInitial", "", "LastName", "Diaz", "NameSuffix", "", "Email", email, "Office", "Riverside Sleep Clinic",
                "IsOptOutNotification", optOut, "LastSentNonComplianceEmail", lastSent };
            // Each pair becomes a COL element named by the first value; values are inserted as raw
            // text, so they must contain no XML markup.
            var cols = string.Concat(Enumerable.Range(0, values.Length / 2).Select(i => "<COL NAME=\"" + values[2 * i] + "\">" + values[2 * i + 1] + "</COL>"));
            return "<ROW PKEY=\"" + patient + "\">" + cols + "</ROW>";
        }
    }
}
