/*
 * Tests BrasaVikAvxApi, BrasaVikAvxUtils and BrasaVikPatientActions through the shared
 * IntegrationsFixture. The fixture takes a database script and files placed with Put, and records
 * the SQL, requests, subscriptions, integrator posts and mails that follow. Each test calls Reset
 * first, adds its own files, and runs one static action through fixture.Run. That call returns
 * what the action passed to IntegrationsFixture.Result, and an optional second argument sets an
 * app setting as name=value. In the script, a '>' line gives a pattern, escaped as a regular
 * expression where needed, and the '|' lines below it give the columns and rows for a query that
 * matches it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Dradelor.CloudPAT.Utils.BrasaVikAvx;
using Dradelor.CloudPAT.Utils.BrasaVikAvx.Classes;
using Dradelor.CloudPAT.Utils.ObjectActions;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and never run in parallel, which matters
    /// because Reset rewrites the same script and files.
    /// </summary>
    [Collection("integrations")]
    public class IntegrationsBrasaVikTests
    {
        /// <summary>
        /// These ECNs are AVX patient ids. Reset always puts Jane with serial 2233; NoSerial has no
        /// device and Known and Old serve the listing and new-patient tests, and NoSerial and Old
        /// also double as physician ids.
        /// </summary>
        private const string Jane = "11111111-1111-1111-1111-111111111111";
        private const string NoSerial = "33333333-3333-3333-3333-333333333333";
        private const string Known = "44444444-4444-4444-4444-444444444444";
        private const string Old = "55555555-5555-5555-5555-555555555555";
        private const string Admins = @"
> Role_name = 'administrator'
| Email
| admin@clinic.test
";

        /// <summary>
        /// Organization 10 holds location L1, with clinical user U1, and location L2, with none.
        /// </summary>
        private const string Orgs = "[{\"name\":\"North Sleep\",\"id\":\"10\",\"locations\":[{\"name\":\"Main\",\"id\":\"L1\",\"clinicalUsers\":[{\"name\":{\"firstName\":\"Ann\",\"lastName\":\"Lee\",\"title\":\"Dr\"},\"id\":\"U1\"}]},{\"name\":\"East\",\"id\":\"L2\"}]}]";
        /// <summary>
        /// Only the first physician has an org and a name, and PatientPhysicians reads both.
        /// </summary>
        private const string Physicians = "[{\"licenseNumber\":\"LN1\",\"id\":\"" + NoSerial + "\",\"org\":{\"name\":\"Lung Group\",\"id\":\"7\"},\"name\":{\"lastName\":\"Lee\"}},{\"licenseNumber\":\"LN2\",\"id\":\"" + Old + "\"}]";
        /// <summary>
        /// Two nights, slept on 03-01 and 03-02, were received on 03-03; the night of 03-03 was
        /// received on 03-04. The by-day and by-received-day lookups therefore return different
        /// sets.
        /// </summary>
        private const string Nights = "[{\"sessionDate\":\"2026-03-01\",\"receiptTime\":\"2026-03-03T08:00:00Z\",\"usage\":{\"duration\":\"410\"}},"
            + "{\"sessionDate\":\"2026-03-02\",\"receiptTime\":\"2026-03-03T09:00:00Z\",\"usage\":{\"duration\":\"420\"}},{\"sessionDate\":\"2026-03-03\",\"receiptTime\":\"2026-03-04T08:00:00Z\",\"usage\":{\"duration\":\"430\"}}]";

        private readonly IntegrationsFixture fixture;

        public IntegrationsBrasaVikTests(IntegrationsFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Rebuilds the script with Admins added and puts the account file, organization 10 and
        /// Jane's patient file; a test adds its own files only after this call, since Reset starts
        /// from scratch.
        /// </summary>
        private void Reset(string dbScript)
        {
            fixture.Reset(dbScript + Admins);
            fixture.Put("brasavik/account.txt", "avx avx-secret");
            fixture.Put("brasavik/orgs.json", "[{\"name\":\"North Sleep\",\"id\":\"10\"}]");
            Patient(Jane, "Jane", "\"device\":{\"serialNo\":\"2233\"}", 10);
        }

        /// <summary>
        /// Every patient is named Doe with birth date 1970-05-06, and the setup date lies
        /// setUpDaysAgo days before today. prescription is raw JSON placed inside the prescription
        /// object, and an empty string means no device.
        /// </summary>
        private void Patient(string ecn, string firstName, string prescription, int setUpDaysAgo)
        {
            fixture.Put("brasavik/patients/" + ecn + ".json", "{\"ecn\":\"" + ecn + "\",\"org\":{\"name\":\"North Sleep\",\"id\":\"10\"},\"firstName\":\"" + firstName
                + "\",\"lastName\":\"Doe\",\"dob\":\"1970-05-06\",\"setupDate\":\"" + DateTime.Now.AddDays(-setUpDaysAgo).ToString("yyyy-MM-dd") + "\",\"prescription\":{" + prescription + "}}");
        }

        /// <summary>
        /// Each value makes one session dated that many days back, with duration "41" followed by
        /// the value: 1 gives 411 and 100 gives 41100. The stored UsageMinutes therefore show which
        /// session was written.
        /// </summary>
        private void Sessions(string ecn, params int[] daysAgo)
        {
            fixture.Put("brasavik/sessions/" + ecn + ".json", "[" + string.Join(",", daysAgo.Select(d => "{\"sessionDate\":\"" + DateTime.Now.AddDays(-d).ToString("yyyy-MM-dd")
                + "\",\"usage\":{\"duration\":\"41" + d + "\"},\"respEvents\":{\"AHI\":\"3.5\",\"AI\":\"1.25\"}}")) + "]");
        }

        private static void Onboard() => new BrasaVikAvxUtils().OnboardNewPatients();

        /// <summary>
        /// The window comes from GetNewPatientDays, and the bool and message are joined as "True …"
        /// or "False …" for the assertions.
        /// </summary>
        private static void CheckForNewPatients()
        {
            var utils = new BrasaVikAvxUtils();
            string message;
            var done = utils.CheckForNewPatients(utils.GetNewPatientDays(), out message);
            IntegrationsFixture.Result(done + " " + message);
        }

        private static void AssignToPatient()
        {
            string message;
            var done = BrasaVikPatientActions.AssignToPatient(System.Configuration.ConfigurationManager.AppSettings["connectionString"], 7, 502, out message);
            IntegrationsFixture.Result(done + " " + message);
        }

        private static void Locations()
        {
            var api = new BrasaVikAvxApi();
            NameIdPair<string>[] found;
            // The known id is queried first and the unknown one second; LastResponse holds only
            // the last call's response, so its code is read after the failing call.
            var known = api.GetLocations("10", out found) + " " + string.Join(",", found.Select(l => l.Name + ":" + l.Id));
            IntegrationsFixture.Result(known + " " + api.GetLocations("99", out found) + " " + api.LastResponse.ResponseCode);
        }

        private static void ClinicalUsers()
        {
            var api = new BrasaVikAvxApi();
            NameIdPair<Person>[] found;
            var known = api.GetClinicalUsers("L1", out found) + " " + string.Join(",", found.Select(u => u.Name.Title + " " + u.Name.LastName + ":" + u.Id));
            IntegrationsFixture.Result(known + " " + api.GetClinicalUsers("L9", out found) + " " + api.LastResponse.ResponseCode);
        }

        private static void PatientPhysicians()
        {
            var api = new BrasaVikAvxApi();
            Physician[] found;
            var known = api.GetPatientPhysicians(Known, out found) + " " + string.Join(",", found.Select(p => p.LicenseNumber + ":" + p.Org.Name + ":" + p.Name.LastName));
            IntegrationsFixture.Result(known + " " + api.GetPatientPhysicians(Old, out found) + " " + api.LastResponse.ResponseCode);
        }

        private static void AllPhysicians()
        {
            Physician[] found;
            IntegrationsFixture.Result(new BrasaVikAvxApi().GetPhysicians(out found) + " " + string.Join(",", found.Select(p => p.LicenseNumber + ":" + p.Id)));
        }

        /// <summary>
        /// Lists each session as MM-dd:duration, joined by commas.
        /// </summary>
        private static string Shown(PatientData data) => string.Join(",", data.SessionData.Select(s => s.SessionDate.ToString("MM-dd") + ":" + s.Usage.Duration));

        private static void SessionOfDay()
        {
            var api = new BrasaVikAvxApi();
            PatientData found;
            var known = api.GetPatientData(Jane, "2026-03-03", out found) + " " + Shown(found);
            IntegrationsFixture.Result(known + " " + api.GetPatientData(Old, "2026-03-03", out found) + " " + api.LastResponse.ResponseCode);
        }

        private static void SessionsReceived()
        {
            var api = new BrasaVikAvxApi();
            PatientData found;
            var known = api.GetPatientDataByReceivedDate(Jane, "2026-03-03", out found) + " " + Shown(found);
            IntegrationsFixture.Result(known + " " + api.GetPatientDataByReceivedDate(Old, "2026-03-03", out found) + " " + api.LastResponse.ResponseCode);
        }

        /// <summary>
        /// An organization's locations are listed; an unknown one is refused.
        /// </summary>
        [Fact]
        public void LocationsAreListed()
        {
            Reset("");
            fixture.Put("brasavik/orgs.json", Orgs);
            // Reads as: the known organization succeeds with both locations, then the unknown one
            // fails, followed by its response code.
            Assert.Equal("True Main:L1,East:L2 False 1005001", fixture.Run(Locations));
        }

        /// <summary>
        /// A location's clinical users are listed; an unknown location is refused.
        /// </summary>
        [Fact]
        public void ClinicalUsersAreListed()
        {
            Reset("");
            fixture.Put("brasavik/orgs.json", Orgs);
            Assert.Equal("True Dr Lee:U1 False 1005101", fixture.Run(ClinicalUsers));
        }

        /// <summary>
        /// A patient's physicians are listed; an unknown patient is not found.
        /// </summary>
        [Fact]
        public void PatientPhysiciansAreListed()
        {
            Reset("");
            fixture.Put("brasavik/physicians.json", Physicians);
            // Known lists only NoSerial among its physicians, so only LN1 appears; Old has no
            // patient file and is not found.
            fixture.Put("brasavik/patients/" + Known + ".json", "{\"ecn\":\"" + Known + "\",\"physicians\":[\"" + NoSerial + "\"]}");
            Assert.Equal("True LN1:Lung Group:Lee False 1003001", fixture.Run(PatientPhysicians));
        }

        /// <summary>
        /// The physicians the account sees are listed.
        /// </summary>
        [Fact]
        public void PhysiciansAreListed()
        {
            Reset("");
            fixture.Put("brasavik/physicians.json", Physicians);
            Assert.Equal("True LN1:" + NoSerial + ",LN2:" + Old, fixture.Run(AllPhysicians));
        }

        /// <summary>
        /// The session of one night is given; an unknown patient is not found.
        /// </summary>
        [Fact]
        public void SessionOfOneNightIsGiven()
        {
            Reset("");
            fixture.Put("brasavik/sessions/" + Jane + ".json", Nights);
            // Only the session slept on 03-03 is returned, whatever its receipt date.
            Assert.Equal("True 03-03:430 False 1003001", fixture.Run(SessionOfDay));
        }

        /// <summary>
        /// The sessions received on one day are given; an unknown patient is not found.
        /// </summary>
        [Fact]
        public void SessionsReceivedOnADayAreGiven()
        {
            Reset("");
            fixture.Put("brasavik/sessions/" + Jane + ".json", Nights);
            // Only the sessions received on 03-03 are returned; the night of 03-03, received on
            // 03-04, is left out.
            Assert.Equal("True 03-01:410,03-02:420 False 1003001", fixture.Run(SessionsReceived));
        }

        /// <summary>
        /// The known patient's sessions are stored window by window, oldest first, until an empty
        /// window, and the patient is subscribed; one AVX does not know is mailed and left
        /// unsubscribed.
        /// </summary>
        [Fact]
        public void OnboardingBackfillsAndSubscribes()
        {
            // Patient 502 is linked to Known, which has no patient file here, so its data request
            // fails and produces the single mail.
            Reset(@"
> SELECT TOP 50 Patient, DMEDevicePatientId FROM Patient
| Patient | DMEDevicePatientId
| 501 | " + Jane + @"
| 502 | " + Known);
            // With windows of 90 days, sessions 1 and 2 days back fall in the latest window and
            // 100 in the one before. The third window is empty and ends the walk, making three
            // requests.
            Sessions(Jane, 1, 2, 100);

            fixture.Run(Onboard);

            var log = fixture.DbLog();
            Assert.Equal(3, fixture.Received("requests.log").Count(r => r.Contains("/v1/patients/" + Jane + "/data/sessions?noOfDays=90&endDate=")));
            // Stored oldest first: 41100 from 100 days back, then 411 and 412.
            Assert.Equal(new[] { "41100", "411", "412" }, Regex.Matches(log, @"INSERT INTO PatientCompliance .*? @UsageMinutes = (\d+)").Cast<Match>().Select(m => m.Groups[1].Value));
            // Empty values still appear as "@Name = " in the logged insert, and the AI value is
            // stored as ClearAirwayApnea.
            Assert.Contains("@AHI = 3.5 @AutoCpapMeanPressure = @AverageCPAPDevicePressureLTE90 = @BlowerTimeDuration = @ClearAirwayApnea = 1.25", log);
            // The subscription line holds the ECN and then the subscription id, and that id must
            // be the one written to DMEDeviceSubscription.
            var subscription = Assert.Single(fixture.Received("brasavik/subscriptions.txt")).Split(' ');
            Assert.Equal(Jane, subscription[0]);
            Assert.Contains("UPDATE Patient SET DMEDeviceSubscription = '" + subscription[1] + "' WHERE Patient=501", log);
            Assert.DoesNotContain("WHERE Patient=502", log);
            Assert.Contains("Could not call GetPatientData: Patient not found(1003001)", Assert.Single(fixture.Mails()));
        }

        /// <summary>
        /// Without the skip setting the walk passes empty recent windows to reach older data; with
        /// it, an empty last window ends the walk and nothing is stored.
        /// </summary>
        [Fact]
        public void BackfillSkipsEmptyRecentWindowsUnlessSetNotTo()
        {
            Reset(@"
> SELECT TOP 50 Patient, DMEDevicePatientId FROM Patient
| Patient | DMEDevicePatientId
| 501 | " + Jane);
            // A session 200 days back lies in the third window. The first two are empty and passed
            // over, and the empty fourth ends the walk, making four requests.
            Sessions(Jane, 200);

            fixture.Run(Onboard);
            Assert.Equal(4, fixture.Received("requests.log").Count(r => r.Contains("/data/sessions?")));
            Assert.Contains("@UsageMinutes = 41200", fixture.DbLog());

            Reset(@"
> SELECT TOP 50 Patient, DMEDevicePatientId FROM Patient
| Patient | DMEDevicePatientId
| 501 | " + Jane);
            Sessions(Jane, 200);
            // With the setting, the first, empty window ends the walk, yet the patient is still
            // subscribed.
            fixture.Run(Onboard, "brasaVikAvxSkipIfNoDataInLast90Days=true");
            Assert.Single(fixture.Received("requests.log").Where(r => r.Contains("/data/sessions?")));
            Assert.DoesNotContain("INSERT INTO PatientCompliance", fixture.DbLog());
            Assert.Single(fixture.Received("brasavik/subscriptions.txt"));
        }

        /// <summary>
        /// New AVX patients of the last days set are found: the one matching a patient by birth
        /// date and name is linked, marked complete and recorded, and only the one without a serial
        /// number is mailed.
        /// </summary>
        [Fact]
        public void NewPatientsAreFoundAndLinked()
        {
            // The new-patient window is 30 days. Known is already linked, with count 1, while
            // other counts return 0. The birth date and last name query finds patient 501, named
            // JANE.
            Reset(@"
> BrasaVikAvxNewPatientDays
| ItemValue
| 30
> DMEDevicePatientId = '" + Known + @"'
| n:int
| 1
> SELECT Count\(1\) FROM Patient
| n:int
| 0
> WHERE DOB = '1970-05-06'\s+AND\s+LastName = 'Doe'
| Patient:int | FirstName
| 501 | JANE
");
            // Joe (5 days) has no device, Kim is already linked, and Ann (400 days) is outside the
            // window. With Jane (10 days), that leaves the 2 new patients counted in the result.
            Patient(NoSerial, "Joe", "", 5);
            Patient(Known, "Kim", "\"device\":{\"serialNo\":\"4455\"}", 3);
            Patient(Old, "Ann", "\"device\":{\"serialNo\":\"6677\"}", 400);

            var result = (string)fixture.Run(CheckForNewPatients);

            Assert.StartsWith("False 2 new patients were processed, but not all could be added.", result);
            var log = fixture.DbLog();
            Assert.Contains("DELETE FROM PatientCompliance WHERE Patient = '501'", log);
            // JANE in upper case matches Jane, and the old compliance rows of 501 are deleted
            // before the link is written.
            Assert.Contains("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = '" + Jane + "', DMEDeviceManufacturer = 2, DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = '2233' WHERE Patient='501'", log);
            // The setup date is the one Patient wrote, 10 days back, and the serial 2233 comes
            // from the prescription.
            Assert.Contains("EXEC sp_UpsertBrasaVikPatient '" + Jane + "' , 'North Sleep' , 'Jane' , 'Doe' , NULL , '1970-05-06' , '" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd") + "' , '2233' , 1", log);
            Assert.DoesNotContain("sp_UpsertBrasaVikPatient '" + NoSerial, log);
            // The complete status is posted once, for Jane only.
            Assert.Equal(Jane + " cloudpat {\"integrator\":{\"status\":\"complete\"}}", Assert.Single(fixture.Received("brasavik/integrators.txt")));
            var mail = Assert.Single(fixture.Mails());
            Assert.DoesNotContain("Patient associated with ECN " + Jane, mail);
            Assert.Contains("No serial number included in AVX for ECN " + NoSerial, mail);
        }

        /// <summary>
        /// A batch whose new patients are all linked ends as a success, with no mail; a patient
        /// sharing last name and birth date under another first name is no second candidate.
        /// </summary>
        [Fact]
        public void LinkingAllNewPatientsSucceeds()
        {
            // Only Jane is in the files, and of 501 JANE and 502 JOHN only the first-name match
            // counts, so exactly one patient is linked.
            Reset("> BrasaVikAvxNewPatientDays\n| ItemValue\n| 0\n> SELECT Count\\(1\\) FROM Patient\n| n:int\n| 0\n> WHERE DOB = '1970-05-06'\n| Patient:int | FirstName\n| 501 | JANE\n| 502 | JOHN\n");
            Assert.Equal("True 1 new patients were processed successfully.", fixture.Run(CheckForNewPatients));
            Assert.Empty(fixture.Mails());
        }

        /// <summary>
        /// A refused login ends the check as failed; so does a failure on a new patient, after the
        /// other new patients are tried too.
        /// </summary>
        [Fact]
        public void FailuresEndTheCheckAsFailed()
        {
            // With the wrong password the login is refused before any patient is read.
            Reset("> BrasaVikAvxNewPatientDays\n| ItemValue\n| 0\n");
            Assert.StartsWith("False Exception: Could not call GetPatients: Requesting user does not have access to the patient / invalid credentials(1002001)",
                (string)fixture.Run(CheckForNewPatients, "brasaVikAvxPassword=wrong"));

            // The birth date query returns 501 with no FirstName column. The two DOB queries show
            // that the second new patient is still tried after the first one fails.
            Reset(@"
> BrasaVikAvxNewPatientDays
| ItemValue
| 0
> SELECT Count\(1\) FROM Patient
| n:int
| 0
> WHERE DOB = '1970-05-06'
| Patient:int
| 501
");
            Patient(Known, "Kim", "\"device\":{\"serialNo\":\"4455\"}", 3);
            Assert.StartsWith("False 2 new patients were processed, but not all could be added.", (string)fixture.Run(CheckForNewPatients));
            Assert.Equal(2, Regex.Matches(fixture.DbLog(), "WHERE DOB = ").Count);
            Assert.NotEmpty(fixture.Mails());
        }

        /// <summary>
        /// A device patient record not yet assigned is linked to the patient chosen.
        /// </summary>
        [Fact]
        public void DevicePatientIsAssigned()
        {
            // The BrasaVikPatient row has Patient 0, ECN Jane and serial 7788; AssignToPatient
            // copies the serial to patient 502 and posts one integrator update.
            Reset(@"
> FROM BrasaVikPatient R
| Patient:int | ECN | SerialNo
| 0 | " + Jane + @" | 7788
");

            Assert.Equal("True Patient associated with ECN " + Jane, fixture.Run(AssignToPatient));
            Assert.Contains("DMEDeviceSerialNumber = '7788' WHERE Patient='502'", fixture.DbLog());
            Assert.Single(fixture.Received("brasavik/integrators.txt"));
        }
    }
}
