using System.Linq;
using System.Text.RegularExpressions;
using Dradelor.CloudPAT.Utils.PhilipsRespironics;
using Xunit;

namespace Server.Tests
{
    [Collection("integrations")]
    public class IntegrationsPhilipsTests
    {
        private const string Settings = @"
> @ItemName = Philips Respironics DME Authorization ID
| v
| cloudpat-app
> @ItemName = Philips Respironics DME Key
| v
| 5ec7e7
> @ItemName = Philips Respironics DME Host
| v
| " + IntegrationsFixture.Address + @"philips
> @ItemName = Patient Compliance Test Date
| v
| 2026-03-10
> Role_name = 'administrator'
| Email
| admin@clinic.test
";

        private readonly IntegrationsFixture fixture;

        public IntegrationsPhilipsTests(IntegrationsFixture fixture)
        {
            this.fixture = fixture;
        }

        private void Reset(string dbScript, string key = "5ec7e7") => Seed(fixture, dbScript, key);

        /// <summary>
        /// A fresh run on this database script, the Philips account with this key and its patients.
        /// </summary>
        internal static void Seed(IntegrationsFixture fixture, string dbScript, string key = "5ec7e7")
        {
            fixture.Reset(Settings + dbScript);
            fixture.Put("philips/account.txt", "cloudpat-app " + key);
            fixture.Put("philips/patients.xml", @"<Patients>
  <Patient><PatientGuid>G1</PatientGuid><Token>T1</Token><LastName>Doe</LastName><FirstName>Jane</FirstName><DateOfBirth>1970-05-06</DateOfBirth><DeviceSerialNumber>DS100</DeviceSerialNumber>
    <ComplianceDetail><Date>2026-02-28T00:00:00</Date><UsageMinutes>300</UsageMinutes></ComplianceDetail>
    <ComplianceDetail><Date>2026-03-03T00:00:00</Date><AHI>2.5</AHI><ClearAirwayApnea>0.5</ClearAirwayApnea><UsageMinutes>380</UsageMinutes></ComplianceDetail>
    <ComplianceDetail><Date>2026-03-05T00:00:00</Date><AHI>1.5</AHI><UsageMinutes>420</UsageMinutes></ComplianceDetail>
    <ComplianceDetail><Date>2026-03-12T00:00:00</Date><UsageMinutes>500</UsageMinutes></ComplianceDetail>
  </Patient>
</Patients>");
        }

        private static void Batch() => PhilipsRespironicsAPI.RunPatientComplianceBatch();

        private static void Check(string dob, string first, string last)
        {
            var serial = "";
            string patientIdOrError;
            var found = PhilipsRespironicsUtils.GetAndCheckPatient(System.Configuration.ConfigurationManager.AppSettings["connectionString"], "701", dob, first, last, ref serial, out patientIdOrError);
            IntegrationsFixture.Result(found + " " + patientIdOrError + " " + serial);
        }

        private static void CheckJane() => Check("1970-05-06", "Jane", "Doe");
        private static void CheckNobody() => Check("1990-01-02", "No", "Body");

        private static void Lists()
        {
            var companies = PhilipsRespironicsAPI.GetCompanyAccessList();
            var offices = PhilipsRespironicsAPI.GetOfficeAccessList(companies.Companies[0].AccessKey);
            IntegrationsFixture.Result(companies.Result + " " + string.Join(",", companies.Companies.Select(c => c.Name + ":" + c.CreateUpdatePatients))
                + " " + string.Join(",", offices.Offices.Select(o => o.OfficeName + ":" + o.OfficeGUID)) + " " + (PhilipsRespironicsAPI.GetOfficeAccessList("none") == null));
        }

        private static void Demographics() => IntegrationsFixture.Result(PhilipsRespironicsAPI.GetPatientDemographics(new PatientLocatorResponse { PatientGuid = "G1" })
            + "|" + PhilipsRespironicsAPI.GetPatientDemographics(new PatientLocatorResponse { PatientGuid = "G9" }));

        private static void Register() => IntegrationsFixture.Result(PhilipsRespironicsAPI.PostRegisterDevice(new PatientLocatorResponse { PatientGuid = "G1" })
            + "|" + PhilipsRespironicsAPI.PostRegisterDevice(new PatientLocatorResponse { PatientGuid = "G9" }));

        /// <summary>
        /// The Philips patients' compliance after the last stored day up to the day before the test
        /// date is stored, the days skipped before it stored empty; a patient Philips does not know,
        /// here one of another vendor, gets Philips' 404 and only has the active flag worked out.
        /// </summary>
        [Fact]
        public void ComplianceBatchStoresNewDays()
        {
            Reset(@"
> FROM Patient WHERE DMEDevicePatientId IS NOT NULL$
| Patient | DMEDevicePatientId | ComplianceDate:datetime
| 602 | 11111111-1111-1111-1111-111111111111 | NULL
| 601 | G1 | 2026-03-01
");

            fixture.Run(Batch);

            var log = fixture.DbLog();
            var requests = fixture.Received("requests.log");
            Assert.Contains("GET /philips/PayerIntegrationExternal.v002/Patient?PatientGUID=11111111-1111-1111-1111-111111111111", requests);
            Assert.Contains("GET /philips/PayerIntegrationExternal.v001/Patient/T1/Compliance?StartDate=2026-03-02&EndDate=2026-03-09", requests);
            Assert.Equal(new[] { "03/02/2026 @AHI = @AutoCpapMeanPressure", "03/03/2026 @AHI = 2.5 @AutoCpapMeanPressure", "03/05/2026 @AHI = 1.5 @AutoCpapMeanPressure" },
                Regex.Matches(log, @"INSERT INTO PatientCompliance .*? @Date = (\S+) 00:00:00 (@AHI = \S* ?@AutoCpapMeanPressure)").Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value));
            Assert.Contains("@ClearAirwayApnea = 0.5", log);
            Assert.Contains("WHERE Patient = @Patient @Patient = 602", log);
            Assert.Empty(fixture.Mails());
        }

        /// <summary>
        /// A patient found by name and birth date is checked for the device registered to them.
        /// </summary>
        [Fact]
        public void PatientIsFoundWithTheirDevice()
        {
            Reset("");
            Assert.Equal("True G1 DS100", fixture.Run(CheckJane));
            Assert.Contains("GET /philips/PayerIntegrationExternal.v002/Patient?LastName=Doe&FirstName=Jane&DateOfBirth=1970-05-06", fixture.Received("requests.log"));
        }

        /// <summary>
        /// No match is told to the user; a refused signature is mailed to the administrators and
        /// told as an error. (Several matches, answered 300, are not tried: Mono takes a 300 for an
        /// ambiguous redirect and gives no answer with the exception.)
        /// </summary>
        [Fact]
        public void LookupFailuresAreTold()
        {
            Reset("");
            Assert.Equal("False No patient has been found. Please verify the information. ", fixture.Run(CheckNobody));
            Assert.Empty(fixture.Mails());

            Reset("", "0ther");
            Assert.Equal("False An error occured during processing a request. ", fixture.Run(CheckJane));
            Assert.Contains("(401) Unauthorized", Assert.Single(fixture.Mails()));
        }

        /// <summary>
        /// The companies the account reaches and the offices of one are listed; an unknown company
        /// gives none.
        /// </summary>
        [Fact]
        public void CompaniesAndOfficesAreListed()
        {
            Reset("");
            fixture.Put("philips/companies.xml", @"<Companies><Company><Name>Acme DME</Name><CreateUpdatePatients>true</CreateUpdatePatients><AccessKey>K1</AccessKey>
  <Offices><Office><OfficeName>Austin</OfficeName><City>Austin</City><OfficeGUID>O1</OfficeGUID></Office><Office><OfficeName>Dallas</OfficeName><OfficeGUID>O2</OfficeGUID></Office></Offices>
</Company></Companies>");

            Assert.Equal("Success Acme DME:True Austin:O1,Dallas:O2 True", fixture.Run(Lists));
        }

        /// <summary>
        /// A patient's demographics are given; an unknown patient gives none and is mailed.
        /// </summary>
        [Fact]
        public void DemographicsAreGiven()
        {
            Reset("");
            Assert.Equal("<PatientDemographics><PatientGuid>G1</PatientGuid><LastName>Doe</LastName><FirstName>Jane</FirstName><DateOfBirth>1970-05-06</DateOfBirth></PatientDemographics>|",
                fixture.Run(Demographics));
            Assert.Contains("(404) Not Found", Assert.Single(fixture.Mails()));
        }

        /// <summary>
        /// A device registration is kept and answered; one for an unknown patient is mailed.
        /// </summary>
        [Fact]
        public void DeviceRegistrationIsKept()
        {
            Reset("");
            Assert.Equal("<DeviceRegistrationResponse><PatientGuid>G1</PatientGuid><DeviceSerialNumber>TestDradelorP018087192F00</DeviceSerialNumber></DeviceRegistrationResponse>|",
                fixture.Run(Register));
            Assert.Equal("G1 TestDradelorP018087192F00 W000011414 120", Assert.Single(fixture.Received("philips/registrations.txt")));
            Assert.Contains("(404) Not Found", Assert.Single(fixture.Mails()));
        }
    }
}
