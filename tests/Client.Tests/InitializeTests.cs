using System.IO;
using System.Linq;
using Dradelor.Utils;
using Ionic.Zip;
using Xunit;

namespace Client.Tests
{
    [Collection("client")]
    public class InitializeTests
    {
        private readonly ClientFixture server;
        private readonly Run run = new Run("token=T2&action=Initialize");

        public InitializeTests(ClientFixture server)
        {
            this.server = server;
            server.Reset();
            server.Put("tokens/T2/iparm.json", "{\"ReturnCode\":0,\"Label\":\"OS\",\"FirstCheck\":\"G\",\"ReadyFile\":\"loaddone\",\"ZeroFile\":\"Sleep.dat\",\"ZeroNumber\":512,\"NumberOfNights\":2,\"FilesList\":[{\"Source\":\"user.dat\",\"Destination\":\"Usr/user.dat\",\"IsOverwrite\":true}]}");
            server.Put("tokens/T2/patient.xml", "<Patient><ID>P7</ID></Patient>");
            server.Put("tokens/T2/files/user.dat", "settings");
            run.User.Located = server.Device;
        }

        [Fact]
        public void DeviceIsPreparedAndTheResultReported()
        {
            run.Controller.InitializeDevice("T2");

            Assert.Equal("Success", run.Events.Last());
            Assert.Equal("settings", File.ReadAllText(Path.Combine(server.Device, "Usr/user.dat")));
            Assert.Equal("<Patient><ID>P7</ID></Patient>", File.ReadAllText(Path.Combine(server.Device, "Patient.xml")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(server.Device, ".device/nights")));
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=initcp&_tok=T2&_rc=0&_dr=" + server.Device) && r.EndsWith("&_sn=42"));
        }

        [Fact]
        public void NoDeviceAsksTheUserAndExitReportsDeviceNotFound()
        {
            run.User.Located = "";
            run.User.Then(UserChoises.Retry).Then(UserChoises.Exit);

            run.Controller.InitializeDevice("T2");

            Assert.Equal(new[] { "Device not found", "Device not found" }, run.User.Prompts);
            Assert.Equal(ReturnCodes.DeviceNotFound, run.Result.Code);
            Assert.Equal("Exit", run.Events.Last());
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=initerr&_tok=T2&_rc=101"));
        }

        [Fact]
        public void PreviousStudyIsExportedAsAZipAndInitializationGoesOn()
        {
            server.DeviceFile("loaddone", new byte[1]);
            server.DeviceFile("Sleep.dat", new byte[600]);
            server.DeviceFile(".device/locked", new byte[0]);
            var exportFolder = Directory.CreateDirectory(Path.Combine(server.Data, "export")).FullName;
            run.Controller.BrowseFolders += (s, e) => e.SelectedFolder = exportFolder;
            run.User.Then(UserChoises.ExportAndProceed);

            run.Controller.InitializeDevice("T2");

            Assert.Equal(new[] { "Previous study found" }, run.User.Prompts);
            Assert.Equal("Success", run.Events.Last());
            using (var zip = ZipFile.Read(Directory.GetFiles(exportFolder, "*.zip").Single()))
            {
                Assert.Contains(zip.Entries, e => e.FileName.EndsWith("Sleep.dat") && e.UncompressedSize == 600);
            }
        }

        [Fact]
        public void PreviousStudyKeptOnExitEndsWithPrevStudyFound()
        {
            server.DeviceFile("loaddone", new byte[1]);
            server.DeviceFile("Sleep.dat", new byte[600]);
            run.User.Then(UserChoises.Exit);

            run.Controller.InitializeDevice("T2");

            Assert.Equal(ReturnCodes.PrevStudyFound, run.Result.Code);
            Assert.False(File.Exists(Path.Combine(server.Device, "Patient.xml")));
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=initerr&_tok=T2&_rc=102"));
        }

        [Fact]
        public void DeviceToolFailureRaisesErrorWithItsMessage()
        {
            server.DeviceFile(".device/locked", new byte[0]);

            run.Controller.InitializeDevice("T2");

            Assert.Equal("Error", run.Events.Last());
            Assert.StartsWith("DeviceInterface.exe: Device cannot be initialized.", run.Error.Message);

            // On a server without the analyzerPath setting the tool can't be started at all.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => new Dradelor.CloudPAT.Utils.Wp.DeviceApi(true).SetPatientInfoToDevice("Patient.xml", 2));
        }
    }
}
