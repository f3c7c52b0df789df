using System.Linq;
using System.Text.RegularExpressions;
using Dradelor.CloudPAT.Utils.ExportRequests;
using Renci.SshNet;
using Xunit;

namespace Server.Tests
{
    public class ActionsExportTests : ActionsTest
    {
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
    }
}
