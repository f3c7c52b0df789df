/*
 * Drives the client's Initialize action end to end against a local test server and a folder that
 * plays the device. Each test starts from a reset server seeded with the T2 parameters, a patient
 * XML and one file to copy. It then scripts the user's answers through run.User and calls
 * run.Controller.InitializeDevice. Outcomes are read back from run.Events, run.Result, the device
 * folder and the request lines the server logged. The shared "client" collection keeps these tests
 * from running in parallel with the other client suites that use the same server.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Dradelor.CloudPAT.Utils.Wp;
using Dradelor.CloudPAT.Utils.Wp.Files;
using Dradelor.Utils;
using Ionic.Zip;
using Xunit;

namespace Client.Tests
{
    [Collection("client")]
    public class InitializeTests
    {
        private readonly ClientFixture server;
        /// <summary>
        /// xUnit builds the class again for every test, so each test gets a new Run; its query
        /// string names token T2 and the Initialize action.
        /// </summary>
        private readonly Run run = new Run("token=T2&action=Initialize");

        public InitializeTests(ClientFixture server)
        {
            this.server = server;
            // Reset runs before the seeding below, so files left by an earlier test, such as
            // device markers, cannot change this one.
            server.Reset();
            // The parameters name a ready file, a zero file with a zero count of 512, two nights,
            // and one file copied from the token's files to Usr/user.dat with overwrite.
            server.Put("tokens/T2/iparm.json", "{\"ReturnCode\":0,\"Label\":\"OS\",\"FirstCheck\":\"G\",\"ReadyFile\":\"loaddone\",\"ZeroFile\":\"Sleep.dat\",\"ZeroNumber\":512,\"NumberOfNights\":2,\"FilesList\":[{\"Source\":\"user.dat\",\"Destination\":\"Usr/user.dat\",\"IsOverwrite\":true}]}");
            server.Put("tokens/T2/patient.xml", "<Patient><ID>P7</ID></Patient>");
            server.Put("tokens/T2/files/user.dat", "settings");
            // Located is the folder the user's device search returns; pointing it at the fixture's
            // device folder lets initialization find a device.
            run.User.Located = server.Device;
        }

        [Fact]
        public void DeviceIsPreparedAndTheResultReported()
        {
            run.Controller.InitializeDevice("T2");

            // Events records the controller's events in order, so the last entry is the outcome.
            Assert.Equal("Success", run.Events.Last());
            Assert.Equal("settings", File.ReadAllText(Path.Combine(server.Device, "Usr/user.dat")));
            Assert.Equal("<Patient><ID>P7</ID></Patient>", File.ReadAllText(Path.Combine(server.Device, "Patient.xml")));
            // The nights count of 2 from the parameters ends up in the device folder.
            Assert.Equal("2", File.ReadAllText(Path.Combine(server.Device, ".device/nights")));
            // The report to the server carries return code 0, the device path as _dr and the
            // serial 42 at the end.
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=initcp&_tok=T2&_rc=0&_dr=" + server.Device) && r.EndsWith("&_sn=42"));
        }

        [Fact]
        public void NoDeviceAsksTheUserAndExitReportsDeviceNotFound()
        {
            // An empty location means no device is found; the user answers Retry first and Exit
            // second, so the same prompt is shown twice.
            run.User.Located = "";
            run.User.Then(UserChoises.Retry).Then(UserChoises.Exit);

            run.Controller.InitializeDevice("T2");

            Assert.Equal(new[] { "Device not found", "Device not found" }, run.User.Prompts);
            Assert.Equal(ReturnCodes.DeviceNotFound, run.Result.Code);
            Assert.Equal("Exit", run.Events.Last());
            // Exit does not end silently: the failure is reported with initerr and its return
            // code.
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=initerr&_tok=T2&_rc=101"));
        }

        [Fact]
        public void PreviousStudyIsExportedAsAZipAndInitializationGoesOn()
        {
            // A ready file plus a 600-byte zero file, larger than the zero count of 512, looks
            // like a study still on the device, so the user is asked before going on.
            server.DeviceFile("loaddone", new byte[1]);
            server.DeviceFile("Sleep.dat", new byte[600]);
            server.DeviceFile(".device/locked", new byte[0]);
            var exportFolder = Directory.CreateDirectory(Path.Combine(server.Data, "export")).FullName;
            // BrowseFolders replaces the folder dialog; the handler picks the export folder, where
            // the old study is zipped.
            run.Controller.BrowseFolders += (s, e) => e.SelectedFolder = exportFolder;
            run.User.Then(UserChoises.ExportAndProceed);

            run.Controller.InitializeDevice("T2");

            Assert.Equal(new[] { "Previous study found" }, run.User.Prompts);
            Assert.Equal("Success", run.Events.Last());
            using (var zip = ZipFile.Read(Directory.GetFiles(exportFolder, "*.zip").Single()))
            {
                // The zip must hold Sleep.dat at its full 600 bytes, so the exported study is
                // complete.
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

            // Exit keeps the previous study, so no patient file is written and initerr reports the
            // failure.
            Assert.Equal(ReturnCodes.PrevStudyFound, run.Result.Code);
            Assert.False(File.Exists(Path.Combine(server.Device, "Patient.xml")));
            Assert.Contains(server.Requests(), r => r.StartsWith("GET /ServeFile.aspx?_act=initerr&_tok=T2&_rc=102"));
        }

        [Fact]
        public void DeviceToolFailureRaisesErrorWithItsMessage()
        {
            // Here the locked marker, with no previous study, makes the device tool fail, and the
            // tool's message becomes the Error event's text.
            server.DeviceFile(".device/locked", new byte[0]);

            run.Controller.InitializeDevice("T2");

            Assert.Equal("Error", run.Events.Last());
            Assert.StartsWith("DeviceInterface.exe: Device cannot be initialized.", run.Error.Message);

            // On a server without the analyzerPath setting the tool can't be started at all.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => new Dradelor.CloudPAT.Utils.Wp.DeviceApi(true).SetPatientInfoToDevice("Patient.xml", 2));
        }

        [Fact]
        public void SerialComesFromTheDeviceAtTheGivenDriveLetter()
        {
            // A second device folder for drive letter E; DEVICE_FOLDER_E maps the letter to it,
            // and the finally block clears the variable so that later tests use the default device
            // again.
            var second = Directory.CreateDirectory(Path.Combine(server.Data, "deviceE", ".device")).Parent.FullName;
            File.WriteAllText(Path.Combine(second, ".device/serial"), "7");
            Environment.SetEnvironmentVariable("DEVICE_FOLDER_E", second);
            try
            {
                // Both overloads, one taking a patient file and one taking separate fields, return
                // the serial read from the E folder.
                Assert.Equal("7", new DeviceApi().SetPatientInfoToDevice(server.Put("p.xml", "<Patient />"), 2, false, 'E'));
                Assert.Equal("7", new DeviceApi().SetPatientInfoToDevice(0, "P7", null, null, DateTime.MinValue, 2, false, 'E'));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_FOLDER_E", null);
            }
        }

        [Fact]
        public void TruncatedPatientFileFailsToParse()
        {
            // 100 bytes is far shorter than the 4916-byte record used below, so reading runs past
            // the end and throws EndOfStreamException.
            Assert.Throws<EndOfStreamException>(() => new PatientDat().FillFieldsByFile(new byte[100]));
        }

        [Fact]
        public void PatientFileBornAfterThe12thIsValidOnAMonthFirstCultureAndSentToTheDevice()
        {
            // A zeroed 4916-byte record with the ID P7, a birth date and two more values written
            // at fixed offsets.
            var bytes = new byte[4916];
            System.Text.Encoding.ASCII.GetBytes("P7").CopyTo(bytes, 8);
            // In C#, \0 is a complete escape, so the field reads 1960, a null, 15, a null, 03; a
            // day of 15 cannot be taken for a month, and that is what exposes the culture
            // handling.
            System.Text.Encoding.ASCII.GetBytes("1960\015\003").CopyTo(bytes, 76);
            BitConverter.GetBytes(5).CopyTo(bytes, 376);
            bytes[4901] = 2;
            var culture = Thread.CurrentThread.CurrentCulture;
            // en-US reads dates month first; the finally block restores the thread culture so
            // other tests are unaffected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                var patient = new PatientDat();
                patient.FillFieldsByFile(bytes);
                Assert.True(patient.Validate());
                new DeviceApi().SetPatientInfoToDevice(patient);
                // The device gets the birth date as month/day/year.
                Assert.Contains("-dob 03/15/1960", File.ReadAllText(Path.Combine(server.Device, "Patient.xml")));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
