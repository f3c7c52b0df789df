/*
 * Runs the client's Upload action for token T3 against the local server and a device folder. The
 * tests cover the zipped upload, an empty data file, a missing night file, a missing ready file
 * and a refused upload. The constructor seeds upload parameters with two required files and a
 * nights file, plus a device holding one night of data, a serial and a locked marker. Each test
 * changes one input, calls UploadStudy, and reads run.Result, run.Events, the device folder and
 * what the server received.
 */
using System.IO;
using System.Linq;
using Dradelor.Utils;
using Ionic.Zip;
using Xunit;

namespace Client.Tests
{
    [Collection("client")]
    public class UploadTests
    {
        private readonly ClientFixture server;
        private readonly Run run = new Run("token=T3&action=Upload");

        public UploadTests(ClientFixture server)
        {
            this.server = server;
            server.Reset();
            // The night count is read from Nights.dat at offset 3; Sleep.dat is required from one
            // night and Night2.dat from two, and IsZip asks for a single zip.
            server.Put("tokens/T3/uparm.json", "{\"ReturnCode\":0,\"Label\":\"OS\",\"FirstCheck\":\"G\",\"ReadyFile\":\"loaddone\",\"ReadyFile2\":\"loaddone2\",\"ZeroFile\":\"Sleep.dat\",\"ZeroNumber\":512,\"IsZip\":true,\"NumNightsOffset\":3,\"NumNightsFile\":\"Nights.dat\"," +
                "\"FilesList\":[{\"Key\":1,\"Value\":\"Sleep.dat\",\"IsRequired\":true,\"MinNumNights\":1},{\"Key\":2,\"Value\":\"Night2.dat\",\"IsRequired\":true,\"MinNumNights\":2}]}");
            // Only the second ready file exists, and that is enough for the device to count as
            // ready; removing it fails the upload.
            server.DeviceFile("loaddone2", new byte[1]);
            server.DeviceFile("Sleep.dat", new byte[600]);
            // Byte 3 is 1, so one night was recorded and Night2.dat is not needed.
            server.DeviceFile("Nights.dat", new byte[] { 0, 0, 0, 1 });
            // The serial 77 ends the uploaded file's name.
            server.DeviceFile(".device/serial", System.Text.Encoding.ASCII.GetBytes("77"));
            server.DeviceFile(".device/locked", new byte[0]);
            run.User.Located = server.Device;
        }

        [Fact]
        public void StudyReachesTheServerAsOneZipAndTheDeviceIsUnlocked()
        {
            run.Controller.UploadStudy("T3");

            Assert.Equal("Success", run.Events.Last());
            // A successful upload removes the locked marker; the failing tests below show it stays
            // otherwise.
            Assert.False(File.Exists(Path.Combine(server.Device, ".device/locked")));
            var upload = Directory.GetFiles(Path.Combine(server.Data, "received/T3"), "upload_*").Single();
            Assert.EndsWith("_77.zip", upload);
            using (var zip = ZipFile.Read(upload))
            {
                // Only Sleep.dat is zipped: Night2.dat is not required for one night, and the
                // ready and nights files are not in the files list.
                Assert.Equal(new[] { "Sleep.dat" }, zip.Entries.Select(e => e.FileName));
            }
        }

        [Fact]
        public void EmptySleepFileEndsWithDataFileEmpty()
        {
            // 512 bytes equals the zero count, so the data counts as empty; the 600 bytes set by
            // the constructor are above it.
            server.DeviceFile("Sleep.dat", new byte[512]);

            run.Controller.UploadStudy("T3");

            Assert.Equal(ReturnCodes.DataFileEmpty, run.Result.Code);
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=uperr&_tok=T3&_rc=113"));
            // The device stays locked when the upload fails.
            Assert.True(File.Exists(Path.Combine(server.Device, ".device/locked")));
        }

        [Fact]
        public void RequiredFileOfTheRecordedNightsMissingEndsWithStudyFilesNotFound()
        {
            // Byte 3 set to 2 means two nights, which makes Night2.dat required; the missing file
            // is named in the info message.
            server.DeviceFile("Nights.dat", new byte[] { 0, 0, 0, 2 });

            run.Controller.UploadStudy("T3");

            Assert.Equal(ReturnCodes.StudyFilesNotFound, run.Result.Code);
            Assert.Contains("Night2.dat", run.Result.InfoMessage);
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=uperr&_tok=T3&_rc=111"));
        }

        [Fact]
        public void NoReadyFileEndsWithStudyFilesNotFound()
        {
            File.Delete(Path.Combine(server.Device, "loaddone2"));

            run.Controller.UploadStudy("T3");

            Assert.Equal(ReturnCodes.StudyFilesNotFound, run.Result.Code);
        }

        [Fact]
        public void RefusedUploadAsksWithTheStudyLinkAndRetryUploadsAgain()
        {
            // This file makes the server refuse uploads with its text; deleting it when the user
            // picks Retry lets the second attempt pass.
            var refusal = server.Put("tokens/T3/refuse_upload", "Storage is full");
            run.User.Then(UserChoises.Retry, () => File.Delete(refusal));

            run.Controller.UploadStudy("T3");

            // The prompt carries the local path of the study zip after a bar, and the zip stays in
            // the output directory.
            Assert.Equal("Study upload failed|" + Path.Combine(Constants.OutputDirectory, "Study.zip"), run.User.Prompts.Single());
            Assert.True(File.Exists(Path.Combine(Constants.OutputDirectory, "Study.zip")));
            Assert.Equal("Success", run.Events.Last());
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=uperr&_tok=T3&_rc=1"));
        }

        [Fact]
        public void RefusedUploadEndsOnExitWithTheServersText()
        {
            server.Put("tokens/T3/refuse_upload", "Storage is full");
            run.User.Then(UserChoises.Exit);

            run.Controller.UploadStudy("T3");

            // On Exit, the server's refusal text becomes the info message.
            Assert.Equal("Storage is full", run.Result.InfoMessage);
            Assert.Equal("Exit", run.Events.Last());
            Assert.True(File.Exists(Path.Combine(server.Device, ".device/locked")));
        }
    }
}
