using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Dradelor.CloudPAT.Utils.ExportRequests;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.Notification;
using Dradelor.CloudPAT.Utils.StudiesExpire;
using Renci.SshNet;
using Xunit;

namespace Server.Tests
{
    public class ActionsScheduledTests : ActionsTest
    {
        /// <summary>
        /// Office 21's expired patient and studies move to office 91 in one transaction; office
        /// 22's unreadable answer is mailed to the administrators and does not stop office 21.
        /// A second run's study keys of office 23 fail partway, so none of them is sent.
        /// </summary>
        [Fact]
        public void ExpiredStudiesMoveToTheExpiryOfficeInOneTransaction()
        {
            new DailyProcess().CheckForExpiredStudies();

            var log = Log();
            Assert.Contains("R.LockDate < '" + DateTime.Now.Date.AddDays(-30).ToString("yyyy-MM-dd") + "'", log);
            Assert.Matches(new Regex(@"BEGIN TRANSACTION\s+UPDATE Patient\s+SET Office = 91 WHERE Patient in \(601\).*UPDATE PatientForm\s+SET Office = 91 WHERE Patient in \(601\)"
                + @".*UPDATE Study\s+SET Office = 91.*WHERE Study in \(6011,6012\).*UPDATE Result .*WHERE Study in \(6011,6012\).*COMMIT", RegexOptions.Singleline), log);
            var mail = Mails("admin1@cloudpat.test").Single();
            Assert.Contains("Subject: Office Expiry Error", mail);
            Assert.Contains("Exception: Specified cast is not valid.", mail);

            new DailyProcess().CheckForExpiredStudies();
            Assert.DoesNotContain("WHERE Study in (6031)", Log());
        }

        /// <summary>
        /// Each pool manager gets one mail listing the waiting studies, longest waiting first; a
        /// second run whose answer cannot be read mails the administrators instead.
        /// </summary>
        [Fact]
        public void PoolManagersGetTheDailyTicklerMail()
        {
            StudyEmail.SendInterpreterPoolNotifications(new XmlDocument());

            var mail = Mails("mgr1@clinic.test").Single();
            Assert.Contains("Subject: CloudPAT: studies wait in your interpreter pools", mail);
            Assert.Contains("<p>These studies wait unassigned in the interpreter pools you manage:</p><table><tr>", mail);
            Assert.Contains("<tr><td>9</td><td>Lakeside Clinic&nbsp;&nbsp;</td><td>http://127.0.0.1/cloudpat/WAFForm.aspx?_act=shwstd&_std=1002</td></tr>"
                + "<tr><td>5</td><td>Riverside Sleep Clinic&nbsp;&nbsp;</td><td>http://127.0.0.1/cloudpat/WAFForm.aspx?_act=shwstd&_std=1001</td></tr></table>", mail);
            Assert.Contains("_std=1003", Mails("mgr2@clinic.test").Single());
            Assert.Contains("IPL.IsPoolManager = 1", Log());

            StudyEmail.SendInterpreterPoolNotifications(new XmlDocument());
            Assert.Contains("Subject: Notification Error", Mails("admin1@cloudpat.test").Single());
            Assert.Single(Mails("mgr1@clinic.test"));
        }

        /// <summary>
        /// Request 41 bundles office 12's patient and sends it with the study's files from S3 to
        /// the SFTP server; request 42's SFTP login fails, so it ends in Error and admins hear of it.
        /// </summary>
        [Fact]
        public void NewExportsGoToTheSftpServerAndAFailedOneIsMarkedError()
        {
            PutObject("zzzPatFiles/9001.zzp", "zzp of study 9001");
            PutObject("dat/9001.dat", "analysis of study 9001");
            PutObject("Result/9001.pdf", "report of study 9001");
            PutObject("dat/9001-me.zpt", "manual events of study 9001");
            PutObject("Attachments/scan.pdf", "oximetry scan");

            ProcessExportRequests.ProcessNewExports();

            var mail = Mails("mia@clinic.test").Single(m => m.Contains("Completed"));
            Assert.Contains("Subject: Export Request for Office Riverside Sleep Clinic Completed", mail);
            var folder = "/home/sftpexport/exports" + Regex.Match(mail, "1 patients were uploaded to folder '(/Riverside_Sleep_Clinic_12_[0-9_]+)'").Groups[1].Value;
            using (var sftp = new SftpClient("127.0.0.1", 22, "sftpexport", "sftpexport"))
            {
                sftp.Connect();
                var bundle = sftp.ReadAllText(folder + "/id501/bundle.json");
                Assert.Contains("\"FirstName\":\"Ann\"", bundle);
                Assert.Contains("\"Diseases\":[\"Hypertension\"]", bundle);
                Assert.Contains("\"Comment\":\"Mild apnea.\"", bundle);
                var study = folder + "/id501/study_9001_2024_05_06";
                Assert.Equal(new[] { "9001-me.zpt", "9001.dat", "9001.pdf", "9001.zzp", "scan.pdf" },
                    sftp.ListDirectory(study).Where(f => !f.IsDirectory).Select(f => f.Name).OrderBy(n => n, System.StringComparer.Ordinal));
                Assert.Equal("zzp of study 9001", sftp.ReadAllText(study + "/9001.zzp"));
            }

            var log = Log();
            Assert.Matches(@"SET \[Status\] = 'Completed'\s+, \[TotalEntities\] = 1\s+, \[ProcessedEntities\] = 1 WHERE \[ExportRequest\] = 41", log);
            Assert.Matches(new Regex(@"SET \[Status\] = 'Error'.*\[ErrorMessage\] = 'Exception: .*WHERE \[ExportRequest\] = 42", RegexOptions.Singleline), log);
            Assert.Contains("<h3 style='text-align:center;border-bottom:1px solid #abaa9d;width:100%;margin-top: 0;padding-bottom: 5px;'>Export Request Error</h3>",
                Mails("admin1@cloudpat.test").Single());
        }

        /// <summary>
        /// An object written to S3 where the s3ServiceUrl setting points, in parts when above 16 MB, is read back by its key.
        /// </summary>
        [Fact]
        public void WrittenObjectIsReadBackByItsKey()
        {
            var helper = new AwsS3Helper("Upload", "T1");
            var study = new byte[17 * 1024 * 1024];
            new Random(9002).NextBytes(study);
            helper.TryExtendedWrite(new MemoryStream(study), "zzzPatFiles/9002.zzp");

            var read = new MemoryStream();
            helper.GetStream("zzzPatFiles/9002.zzp").CopyTo(read);
            Assert.Equal(study, read.ToArray());
        }
    }
}
