/*
 * Checks the client's calls to the server around launch: study status lookups, intermediate status
 * reports to the default or a named host, the self-update download, the MakeToken page and a
 * refusal of the parameters. One test starts the built client as a separate process with a launch
 * link and watches the requests log of a second local server. All tests share the reset fixture
 * server, and any extra server is started on its own port and stopped once its requests are made.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dradelor.Utils;
using Xunit;

namespace Client.Tests
{
    [Collection("client")]
    public class LaunchTests
    {
        private readonly ClientFixture server;

        public LaunchTests(ClientFixture server)
        {
            this.server = server;
            server.Reset();
        }

        [Fact]
        public void LaunchChecksReadTheStudyStatusAndReportToTheLaunchingHost()
        {
            // The status file holds Timed Out followed by a line break; the result compares equal
            // after ToLower, so the line break is not returned.
            server.Put("tokens/T1/status.txt", "Timed Out\r\n");
            var otherEnvironment = Path.Combine(server.Data, "other");
            var otherServer = new CloudPatServer.CloudPatServer("http://127.0.0.1:18781/", otherEnvironment);
            otherServer.Start();

            Assert.Equal("timed out", IntegrationManager.GetStudyStatus("T1", "initialize").ToLower());
            // openinviewer has no recorded status and gives an empty string rather than an error.
            Assert.Equal("", IntegrationManager.GetStudyStatus("T1", "openinviewer"));
            Assert.Equal(0, IntegrationManager.UpdateIntermittentStatusForHost("T1", "failed", "initmidstatus", "127.0.0.1:18781").ReturnCode);
            // The other server is stopped before the next call, so the uplmidstatus report has to
            // go to the default server rather than the last host used.
            otherServer.Stop();
            Assert.Equal(0, IntegrationManager.UpdateIntermittentStatus("T1", "app opened", "uplmidstatus").ReturnCode);

            var requests = server.Requests();
            Assert.Contains("GET /ServeFile.aspx?_act=getstudystatus&token=T1&studyAction=initialize", requests);
            // The host argument sent this report to the other server, whose own requests log
            // records it.
            Assert.Contains("GET /ServeFile.aspx?_act=initmidstatus&_tok=T1&_status=failed&_pv=5.2", File.ReadAllLines(Path.Combine(otherEnvironment, "received", "requests.log")));
            // The space in the status is sent encoded as %20.
            Assert.Contains("GET /ServeFile.aspx?_act=uplmidstatus&_tok=T1&_status=app%20opened&_pv=5.2", requests);
        }

        /// <summary>
        /// The client started by its launch link, on the server of its own settings: the error is
        /// shown once, so its failure status is sent once even when that call fails.
        /// </summary>
        [Fact]
        public void ErrorIsShownWhenItsFailureStatusCannotBeSent()
        {
            // A server on the port the client's own settings use, with its data kept under a
            // client folder of the fixture's data.
            var clientServer = new CloudPatServer.CloudPatServer("http://127.0.0.1:8780/", Path.Combine(server.Data, "client"));
            clientServer.Start();
            // The latest and the compatible version are both this build's, so the launched client
            // does not stop to update.
            server.Put("client/versions.txt", Constants.ProductVersion + "|" + Constants.ProductVersion);
            // This marker makes the server fail the initerr call for T9.
            server.Put("client/tokens/T9/fail_initerr", "");
            var log = Path.Combine(server.Data, "client", "received", "requests.log");
            var client = Process.Start("mono", Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../../004_DradelorUI/bin/Debug/net48/DradelorUI.exe"))
                + " \"dradelor:?token=T9&action=Initialize&host=127.0.0.1:8780\"");
            // Waits up to 300 times 100 ms, that is 30 s, for initerr to reach the log, then 2 s
            // more so that a repeated send would also be logged before the process is killed.
            for (var i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("initerr")); i++) Thread.Sleep(100);
            Thread.Sleep(2000);
            client.Kill();
            clientServer.Stop();

            // Exactly one initerr line shows that the failed send was not repeated.
            Assert.Single(File.ReadAllLines(log), r => r.StartsWith("GET /ServeFile.aspx?_act=initerr&_tok=T9&_rc=22222"));
        }

        [Fact]
        public void SelfUpdateDownloadsTheInstallerWhenThisVersionIsNotCompatible()
        {
            // The version file lists 5.3 as latest and 5.3 and 5.1 as compatible; the assertion
            // below holds only while this build is neither.
            server.Put("versions.txt", "5.3|5.3,5.1");
            // The installer's bytes, compared byte for byte after the download.
            server.Put("RPATSetup.exe", new byte[] { 77, 90, 1, 2 });

            Assert.DoesNotContain(Constants.ProductVersion, IntegrationManager.GetCompatibleUiVersions());
            var installer = new Run("").Controller.DownloadLatestInstaller();

            Assert.Equal(new byte[] { 77, 90, 1, 2 }, File.ReadAllBytes(installer));
        }

        /// <summary>
        /// The token is cut out of the MakeToken page's content cell; a page without it gives none.
        /// </summary>
        [Fact]
        public void MakeTokenGivesTheTokenOfItsPage()
        {
            // Before token.txt exists the page has no token and the result is empty; the trailing
            // line break of the file is not part of the token.
            Assert.Equal("", IntegrationManager.RetrieveToken());
            server.Put("token.txt", "T42\r\n");
            Assert.Equal("T42", IntegrationManager.RetrieveToken());
        }

        [Fact]
        public void MissingInstallerGivesNoPath()
        {
            // With no installer on the server, the download returns an empty path rather than
            // throwing.
            Assert.Equal("", new Run("").Controller.DownloadLatestInstaller());
        }

        [Fact]
        public void ServerRefusalOfTheParametersRaisesErrorWithItsText()
        {
            var run = new Run("token=NOPE&action=Initialize");
            // NOPE has no parameter file, so the server refuses and its text becomes the error
            // message.
            run.Controller.InitializeDevice("NOPE");

            // Only InitializingDevice comes before Error, because the refusal stops the run before
            // any device step.
            Assert.Equal(new[] { "InitializingDevice", "Error" }, run.Events);
            Assert.Equal("Unknown token", run.Error.Message);
        }
    }
}
