using System;
using System.Linq;
using System.Text.RegularExpressions;
using Dradelor.CloudPAT.Utils.BrasaVikAvx;
using Dradelor.CloudPAT.Utils.ObjectActions;
using Xunit;

namespace Server.Tests
{
    [Collection("integrations")]
    public class IntegrationsBrasaVikTests
    {
        private const string Jane = "11111111-1111-1111-1111-111111111111";
        private const string NoSerial = "33333333-3333-3333-3333-333333333333";
        private const string Known = "44444444-4444-4444-4444-444444444444";
        private const string Old = "55555555-5555-5555-5555-555555555555";
        private const string Admins = @"
> Role_name = 'administrator'
| Email
| admin@clinic.test
";

        private readonly IntegrationsFixture fixture;

        public IntegrationsBrasaVikTests(IntegrationsFixture fixture)
        {
            this.fixture = fixture;
        }

        private void Reset(string dbScript)
        {
            fixture.Reset(dbScript + Admins);
            fixture.Put("brasavik/account.txt", "avx avx-secret");
            fixture.Put("brasavik/orgs.json", "[{\"name\":\"North Sleep\",\"id\":\"10\"}]");
            Patient(Jane, "Jane", "\"device\":{\"serialNo\":\"2233\"}", 10);
        }

        private void Patient(string ecn, string firstName, string prescription, int setUpDaysAgo)
        {
            fixture.Put("brasavik/patients/" + ecn + ".json", "{\"ecn\":\"" + ecn + "\",\"org\":{\"name\":\"North Sleep\",\"id\":\"10\"},\"firstName\":\"" + firstName
                + "\",\"lastName\":\"Doe\",\"dob\":\"1970-05-06\",\"setupDate\":\"" + DateTime.Now.AddDays(-setUpDaysAgo).ToString("yyyy-MM-dd") + "\",\"prescription\":{" + prescription + "}}");
        }

        private void Sessions(string ecn, params int[] daysAgo)
        {
            fixture.Put("brasavik/sessions/" + ecn + ".json", "[" + string.Join(",", daysAgo.Select(d => "{\"sessionDate\":\"" + DateTime.Now.AddDays(-d).ToString("yyyy-MM-dd")
                + "\",\"usage\":{\"duration\":\"41" + d + "\"},\"respEvents\":{\"AHI\":\"3.5\",\"AI\":\"1.25\"}}")) + "]");
        }

        private static void Onboard() => new BrasaVikAvxUtils().OnboardNewPatients();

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

        /// <summary>
        /// The known patient's sessions are stored window by window, oldest first, until an empty
        /// window, and the patient is subscribed; one AVX does not know is mailed and left
        /// unsubscribed.
        /// </summary>
        [Fact]
        public void OnboardingBackfillsAndSubscribes()
        {
            Reset(@"
> SELECT TOP 50 Patient, DMEDevicePatientId FROM Patient
| Patient | DMEDevicePatientId
| 501 | " + Jane + @"
| 502 | " + Known);
            Sessions(Jane, 1, 2, 100);

            fixture.Run(Onboard);

            var log = fixture.DbLog();
            Assert.Equal(3, fixture.Received("requests.log").Count(r => r.Contains("/v1/patients/" + Jane + "/data/sessions?noOfDays=90&endDate=")));
            Assert.Equal(new[] { "41100", "411", "412" }, Regex.Matches(log, @"INSERT INTO PatientCompliance .*? @UsageMinutes = (\d+)").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Contains("@AHI = 3.5 @AutoCpapMeanPressure = @AverageCPAPDevicePressureLTE90 = @BlowerTimeDuration = @ClearAirwayApnea = 1.25", log);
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
            Sessions(Jane, 200);

            fixture.Run(Onboard);
            Assert.Equal(4, fixture.Received("requests.log").Count(r => r.Contains("/data/sessions?")));
            Assert.Contains("@UsageMinutes = 41200", fixture.DbLog());

            Reset(@"
> SELECT TOP 50 Patient, DMEDevicePatientId FROM Patient
| Patient | DMEDevicePatientId
| 501 | " + Jane);
            Sessions(Jane, 200);
            fixture.Run(Onboard, "brasaVikAvxSkipIfNoDataInLast90Days=true");
            Assert.Single(fixture.Received("requests.log").Where(r => r.Contains("/data/sessions?")));
            Assert.DoesNotContain("INSERT INTO PatientCompliance", fixture.DbLog());
            Assert.Single(fixture.Received("brasavik/subscriptions.txt"));
        }

        /// <summary>
        /// New AVX patients of the last days set are found: the one matching a patient by birth
        /// date and name is linked and marked complete, each is recorded, and the report is mailed.
        /// </summary>
        [Fact]
        public void NewPatientsAreFoundAndLinked()
        {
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
            Patient(NoSerial, "Joe", "", 5);
            Patient(Known, "Kim", "\"device\":{\"serialNo\":\"4455\"}", 3);
            Patient(Old, "Ann", "\"device\":{\"serialNo\":\"6677\"}", 400);

            var result = (string)fixture.Run(CheckForNewPatients);

            Assert.StartsWith("False 2 new patients were processed, but not all could be added.", result);
            var log = fixture.DbLog();
            Assert.Contains("DELETE FROM PatientCompliance WHERE Patient = '501'", log);
            Assert.Contains("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = '" + Jane + "', DMEDeviceManufacturer = 2, DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = '2233' WHERE Patient='501'", log);
            Assert.Contains("EXEC sp_UpsertBrasaVikPatient '" + Jane + "' , 'North Sleep' , 'Jane' , 'Doe' , NULL , '1970-05-06' , '" + DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd") + "' , '2233' , 1", log);
            Assert.DoesNotContain("sp_UpsertBrasaVikPatient '" + NoSerial, log);
            Assert.Equal(Jane + " cloudpat {\"integrator\":{\"status\":\"complete\"}}", Assert.Single(fixture.Received("brasavik/integrators.txt")));
            var mail = Assert.Single(fixture.Mails());
            Assert.Contains("Patient associated with ECN " + Jane, mail);
            Assert.Contains("No serial number included in AVX for ECN " + NoSerial, mail);
        }

        /// <summary>
        /// A refused login and a failure on the first new patient both end the check as failed.
        /// </summary>
        [Fact]
        public void FailuresEndTheCheckAsFailed()
        {
            Reset("> BrasaVikAvxNewPatientDays\n| ItemValue\n| 0\n");
            Assert.StartsWith("False Exception: Could not call GetPatients: Requesting user does not have access to the patient / invalid credentials(1002001)",
                (string)fixture.Run(CheckForNewPatients, "brasaVikAvxPassword=wrong"));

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
            Assert.StartsWith("False 1 new patients were processed, but not all could be added.", (string)fixture.Run(CheckForNewPatients));
            Assert.NotEmpty(fixture.Mails());
        }

        /// <summary>
        /// A device patient record not yet assigned is linked to the patient chosen.
        /// </summary>
        [Fact]
        public void DevicePatientIsAssigned()
        {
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
