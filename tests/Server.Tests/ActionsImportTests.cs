/*
 * Tests the server's import loaders and parsing that does not depend on the culture. PatientLoader
 * checks and inserts patients from CSV and writes a Result column back. PhilipsLoader matches
 * patients and links the devices that a local HTTP listener reports, IPRangeLoader stores country
 * ranges, and BrasaVik session data and patient.xml keep dot decimals under a comma culture. Each
 * loader is first called with TryLoad to check and parse, then ProcessAll or InsertAll acts, with
 * the database work checked against the statements in Log. Csv writes each file to a new path, and
 * InGerman switches the thread culture for one call and restores it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Dradelor.CloudPAT.Utils.BrasaVikAvx;
using Dradelor.CloudPAT.Utils.BrasaVikAvx.Classes;
using Dradelor.CloudPAT.Utils.CSVLoaders;
using Dradelor.CloudPAT.Utils.Wp.Files;
using Newtonsoft.Json;
using WAFdbComponents;
using Xunit;

namespace Server.Tests
{
    public class ActionsImportTests : ActionsTest
    {
        /// <summary>
        /// The first two lines are free text, so the header sits on row 3 and data rows are counted
        /// from 4, as the error messages show.
        /// </summary>
        private const string PatientHeader = "Patient import\nOffices must exist\nPatient ID,Name,Office,Referring Physician,Date of Birth,Gender,Insurance Coverage,Status,Number of Nights\n";

        /// <summary>
        /// A new patient is inserted with the office, insurance and default status keys; one that
        /// exists is refused; the file gets a Result column.
        /// </summary>
        [Fact]
        public void PatientsAreImportedAndTheResultsWrittenBack()
        {
            // The second row's office differs from the first only in case and still matches; that
            // patient already exists, so the row is refused.
            var path = Csv(PatientHeader + "P-100,\"Doe,  John\",Riverside Sleep Clinic,,02/03/1980,Male,Acme Health,,1\nP-101,\"Roe, Jane\",riverside sleep clinic,,11/12/1975,Female,,,3\n");
            var record = new dbRecord { ConnectionString = ConnectionString };
            // An administrator profile with login 7, which appears near the end of the inserted
            // values.
            record.Profile["ROLE_NAME"] = "Administrator";
            record.Profile["LOGIN"] = "7";
            var loader = new PatientLoader();
            string message;

            // TryLoad only checks and parses; ProcessAll does the inserts, and both take the
            // record by ref.
            Assert.True(loader.TryLoad(ref record, path, out message), message);
            loader.ProcessAll(ref record);

            Assert.Equal(1, loader.Succeeded);
            Assert.Equal(1, loader.Failed);
            // New patients get the key of the CREATED status, which is looked up by its name.
            Assert.Contains("WHERE T.StatusName IN ('CREATED')", Log());
            // The birth date 02/03/1980 is read as MM/dd/yyyy and written as 1980-02-03; the
            // quoted name splits into first and last name at the comma, with the extra spaces
            // dropped.
            Assert.Contains("VALUES (1,'P-100','John','Doe',12,NULL,'1980-02-03','Male',5,NULL,3,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,1,NULL,7,'", Log());
            // The refused row gets its reason as a quoted last column, with the office echoed as
            // written in that row.
            Assert.EndsWith("Female,,,3,\"Patient P-101 already exists for office riverside sleep clinic\"\r\n".Replace("\r\n", Environment.NewLine), File.ReadAllText(path));
            Assert.Contains("Gender,Insurance Coverage,Status,Number of Nights,Result", File.ReadAllText(path));
        }

        /// <summary>
        /// A file the patient columns' checks refuse is not loaded, with the reason.
        /// </summary>
        [Theory]
        [InlineData("Patient ID,Name\nP-1,\"A, B\"\n", "Missing the following mandatory columns: office")]
        [InlineData("Patient ID,Office,patient id\nP-1,Riverside,P-1\n", "Header patient id appears more than once.")]
        [InlineData("Patient ID,Office\nP-1,Riverside,extra\n", "Based on header, rows must have 2 columns, but row number 4 has 3 columns.")]
        [InlineData("Patient ID,Office\n,Riverside\n", "Error on row 4: No value was provided for mandatory field patient id..")]
        [InlineData("Patient ID,Office,Date of Birth\nP-1,Riverside,1980-02-03\n", "Error on row 4: Accepted value for date of birth is date in format MM/dd/yyyy..")]
        [InlineData("Patient ID,Office,Number of Nights\nP-1,Riverside,13\n", "Error on row 4: Accepted value for number of nights is 1 or 3..")]
        [InlineData("", "No header was found on row 3 of the file.")]
        public void PatientFileIsCheckedBeforeLoading(string lines, string expected)
        {
            var record = new dbRecord { ConnectionString = ConnectionString };
            record.Profile["ROLE_NAME"] = "Administrator";
            string message;

            // Every case begins with the two free-text lines, so the header is row 3 and the first
            // data row is row 4; with nothing after them, no header is found.
            Assert.False(new PatientLoader().TryLoad(ref record, Csv("Patient import\nOffices must exist\n" + lines), out message));
            Assert.Equal(expected, message);
        }

        /// <summary>
        /// The one patient whose first name matches is linked to the device Philips finds for
        /// them; a name without a match and a patient already linked are reported.
        /// </summary>
        [Fact]
        public void PhilipsDevicesAreLinkedToTheMatchingPatients()
        {
            var loader = new PhilipsLoader(ConnectionString);
            string message;
            // Only names and birth dates are loaded; office, patient ID, UID, result and device
            // serial are added by ProcessAll.
            Assert.True(loader.TryLoad(Csv("Name,Date of Birth\n\"Lee, Jane\",04/05/1970\n\"Moe, Max\",01/02/1960\n\"Poe, Pia\",03/03/1963\n"), out message), message);

            string results;
            using (var philips = new HttpListener())
            {
                // The listener uses a fixed local port that the loader calls, and disposing it
                // after ProcessAll stops it.
                philips.Prefixes.Add("http://127.0.0.1:18793/");
                philips.Start();
                // One request is accepted at a time; the callback queues the next accept before it
                // answers.
                philips.BeginGetContext(Philips, philips);
                results = loader.ProcessAll();
            }

            // The results come back as quoted CSV, and rows that fail keep empty cells for the
            // values they never got.
            Assert.Equal("\"Name\",\"Date of Birth\",\"Office\",\"Patient ID\",\"UID\",\"Result\",\"Device Serial Number\"\n"
                + "\"Lee, Jane\",\"04/05/1970\",\"12\",\"C-701\",\"701\",\"Success\",\"P-SN-1\"\n"
                + "\"Moe, Max\",\"01/02/1960\",,,,\"No patient found in CP.\",\n"
                + "\"Poe, Pia\",\"03/03/1963\",\"12\",\"C-704\",\"704\",\"Patient found, but it is already connected to a DME device.\",\n", results.Replace(Environment.NewLine, "\n"));
            Assert.Equal(1, loader.Succeeded);
            Assert.Equal(2, loader.Failed);
            // Linking first deletes the patient's compliance rows, then stores the GUID from the
            // locator reply and the serial from the registration reply.
            Assert.Contains("DELETE FROM PatientCompliance WHERE Patient = 701", Log());
            Assert.Contains("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = '7f1c2d3e-0000-4000-8000-000000000701', DMEDeviceManufacturer = 1, DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = 'P-SN-1' WHERE Patient=701", Log());
        }

        /// <summary>
        /// Each range is stored under its country; a code without a country is reported with its
        /// file row, and a range that is no number stops the import there.
        /// </summary>
        [Fact]
        public void CountryIPRangesAreImported()
        {
            var loader = new IPRangeLoader();
            string output;
            // ZZ has no country, so its row is skipped with a message naming file row 3, while the
            // AU row is inserted.
            Assert.True(loader.TryLoad(Csv("IPFrom,IPTo,ISO2,Name\n16777216,16777471,AU,Australia\n16777472,16778239,ZZ,Nowhere\n"), out output), output);

            // InsertAll still returns true when a row only lacks a country.
            Assert.True(loader.InsertAll(ConnectionString, "7", out output));
            Assert.Equal("Couldn't get country code ZZ for row 3" + Environment.NewLine, output);
            // The user 7 passed to InsertAll follows the two range bounds in the insert.
            Assert.Contains("VALUES (13,16777216,16777471,7,'", Log());

            loader = new IPRangeLoader();
            // A start value that is no number stops the import at file row 3, after one insert,
            // and InsertAll returns false.
            loader.TryLoad(Csv("IPFrom,IPTo,ISO2,Name\n16777216,16777471,AU,Australia\nfrom,16778239,AU,Australia\n"), out output);
            Assert.False(loader.InsertAll(ConnectionString, "7", out output));
            Assert.StartsWith("Inserted 1 of 2 rows. Stopped due to error on file row 3: ", output);
        }

        /// <summary>
        /// On a server whose culture writes a comma, a BrasaVik session's decimals (JSON strings
        /// with a dot) keep their value, and so do the rates stored for the patient.
        /// </summary>
        [Fact]
        public void SessionDecimalsAreReadWhateverTheCulture()
        {
            // de-DE writes decimals with a comma, so the JSON strings with a dot must not be
            // parsed with the current culture if they are to stay 12.5.
            var data = InGerman(() => JsonConvert.DeserializeObject<PatientData>("{\"sessionData\":[{\"sessionDate\":\"2024-05-09\",\"respEvents\":{\"AHI\":\"3.5\"},\"clinicalMetrics\":{\"SPO2\":{\"minutesBelow88percent\":\"12.5\"}}}]}"));
            Assert.Equal(12.5, data.SessionData[0].ClinicalMetrics.Spo2.MinutesBelow88Percent);
            // Storing the compliance under the same culture still writes the rate with a dot.
            InGerman(() => new BrasaVikAvxUtils().InsertBrasaVikPatientCompliance("501", ref data));
            Assert.Contains("@AHI = 3.5" + Environment.NewLine, Log());
        }

        /// <summary>
        /// On a server whose culture writes a comma, a patient.xml decimal with a dot keeps its value.
        /// </summary>
        [Fact]
        public void PatientXmlDecimalsAreReadWhateverTheCulture()
        {
            var path = Path.Combine(ActionsFixture.Folder, "patient.xml");
            File.WriteAllText(path, "<Patient><Weight>70.5</Weight></Patient>");
            var xml = new PatientXml(path);
            // Load runs under de-DE; the lambda returns 0 only to fit InGerman's Func.
            InGerman(() => { xml.Load(); return 0; });
            Assert.Equal(70.5, xml.Data.Weight);
        }

        /// <summary>
        /// Generic so it can hand back the deserialized data; the finally block restores the old
        /// culture even when run throws.
        /// </summary>
        private static T InGerman<T>(Func<T> run)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                return run();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        private static string Csv(string text)
        {
            var path = Path.Combine(ActionsFixture.Folder, "import-" + Guid.NewGuid() + ".csv");
            // Newlines are converted to the platform's, so the loaders see real line ends, and
            // each call gets a new GUID name.
            File.WriteAllText(path, text.Replace("\n", Environment.NewLine));
            return path;
        }

        /// <summary>
        /// Answers the Philips patient locator for Jane Lee born 1970-04-05, and the device
        /// registered to her.
        /// </summary>
        private static void Philips(IAsyncResult result)
        {
            // The listener arrives in AsyncState, as it was passed to BeginGetContext.
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                // EndGetContext throws once the listener has been disposed after ProcessAll, and
                // the catch then ends the chain of callbacks.
                context = listener.EndGetContext(result);
                // The next accept is queued before answering, so the loader's following request
                // finds the listener waiting.
                listener.BeginGetContext(Philips, listener);
            }
            catch (Exception)
            {
                return;
            }
            using (var response = context.Response)
            {
                var url = context.Request.Url.PathAndQuery;
                // Only the locator query for that name and birth date, and the registration path
                // for the returned GUID, get an answer; every other path gets 404 with an empty
                // body.
                var body = url == "/PayerIntegrationExternal.v002/Patient?LastName=Lee&FirstName=Jane&DateOfBirth=1970-04-05"
                    ? "<PatientLocatorResponse><PatientGuid>7f1c2d3e-0000-4000-8000-000000000701</PatientGuid><Token>t-701</Token></PatientLocatorResponse>"
                    : url == "/PatientIntegrationExternal.v002/Sync/DeviceRegistration/7f1c2d3e-0000-4000-8000-000000000701"
                    ? "<DeviceRegistrationResponse><DeviceSerialNumber>P-SN-1</DeviceSerialNumber></DeviceRegistrationResponse>" : null;
                response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
