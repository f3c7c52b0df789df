/*
 * Exercises the client's OpenInViewer action for result R1. The constructor puts a zipped study
 * and a first-night event file on the server and names Events1.zpt in VIEWER_EDIT. The tests check
 * that edited events go back to the server together with a new report request, and that readonly
 * mode sends nothing. They also check that an unauthorized answer raises TokenExpire once before
 * the retry succeeds, and how a missing or an empty study fails.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;

namespace Client.Tests
{
    [Collection("client")]
    public class ViewerTests
    {
        private readonly ClientFixture server;
        private readonly Run run = new Run("token=T4&action=OpenInViewer");

        public ViewerTests(ClientFixture server)
        {
            this.server = server;
            server.Reset();
            using (var zip = new ZipFile())
            using (var study = new MemoryStream())
            {
                // One entry is enough for a study the viewer opens; an empty zip makes it fail, as
                // the last test shows.
                zip.AddEntry("Sleep.zzp", new byte[100]);
                zip.Save(study);
                server.Put("results/R1/study.zip", study.ToArray());
            }
            server.Put("results/R1/events/1.zpt", "Apnea 00:10\n");
            // VIEWER_EDIT is set for the whole process and is not cleared by these tests.
            Environment.SetEnvironmentVariable("VIEWER_EDIT", "Events1.zpt");
        }

        [Fact]
        public void EditedEventFileReachesTheServerAndANewReportIsAsked()
        {
            run.Controller.OpenStudyInViewer("R1", "C1", null, "L1", "T4");

            // Hide and Show surround the viewer run, and Success follows them.
            Assert.Equal(new[] { "Hide", "Show", "Success" }, run.Events);
            // The file arrives named by result and night, with the edit line added after the
            // original events.
            Assert.StartsWith("Apnea 00:10\nEvent edited by user", File.ReadAllText(Path.Combine(server.Data, "received/T4/event_R1_night1.zpt")));
            Assert.Contains("GET /ServeFile.aspx?_act=generatenewreport&_pky=R1&_login=L1&_tok=T4", server.Requests());
        }

        [Fact]
        public void ReadonlyViewUploadsNothing()
        {
            // readonly as the third argument means no edit upload and no report request.
            run.Controller.OpenStudyInViewer("R1", "C1", "readonly", "L1", "T4");

            Assert.Equal("Success", run.Events.Last());
            Assert.False(File.Exists(Path.Combine(server.Data, "received/T4/event_R1_night1.zpt")));
            Assert.DoesNotContain(server.Requests(), r => r.Contains("generatenewreport"));
        }

        [Fact]
        public void UnauthorizedAnswerRaisesTokenExpireAndRetryCompletes()
        {
            var unauthorized = server.Put("tokens/T4/unauthorized", "");
            var expired = 0;
            // The handler counts the expiry and removes the unauthorized marker, so the retried
            // call succeeds.
            run.Controller.TokenExpire += (s, e) =>
            {
                expired++;
                File.Delete(unauthorized);
            };

            run.Controller.OpenStudyInViewer("R1", "C1", null, "L1", "T4");

            // TokenExpire fires once, because the retry after the handler is not refused again.
            Assert.Equal(1, expired);
            Assert.Equal("Success", run.Events.Last());
            Assert.True(File.Exists(Path.Combine(server.Data, "received/T4/event_R1_night1.zpt")));
        }

        [Fact]
        public void MissingStudyShowsTheFailure()
        {
            // R9 has no study, so the run ends with Exit alone, without Hide or Show.
            run.Controller.OpenStudyInViewer("R9", "C1", null, "L1", "T4");

            Assert.Equal(new[] { "Exit" }, run.Events);
            Assert.Equal("Unable to open the study", run.Result.HeaderMessage);
        }

        [Fact]
        public void EmptyStudyMakesTheViewerFail()
        {
            using (var zip = new ZipFile())
            using (var study = new MemoryStream())
            {
                zip.Save(study);
                server.Put("results/R1/study.zip", study.ToArray());
            }
            // The event file is removed too, so the failure comes from the empty study alone.
            File.Delete(Path.Combine(server.Data, "results/R1/events/1.zpt"));

            run.Controller.OpenStudyInViewer("R1", "C1", null, "L1", "T4");

            Assert.Equal(new[] { "Hide", "Show", "Error" }, run.Events);
            Assert.StartsWith("zzzPATViewer.exe: Viewer failed to view the study.", run.Error.Message);
        }
    }
}
