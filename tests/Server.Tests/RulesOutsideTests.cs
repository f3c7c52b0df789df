/*
 * Runs the rules that reach outside services the way the web framework calls them. Each test seeds
 * scripted database answers and the files the fake vendors serve. A helper then runs inside the
 * fixture: it sets the request with Waf.Request, builds the record or search with the Waf helpers,
 * and calls the rule. The helper passes a summary string back through IntegrationsFixture.Result,
 * which is checked together with the SQL log and what the vendors received. Waf and M come from
 * RulesTests through the static import.
 */
using System.Configuration;
using System.IO;
using Dradelor.CloudPAT.Utils.Rules;
using WAFdbComponents;
using Xunit;
using static Server.Tests.RulesTests;

namespace Server.Tests
{
    /// <summary>
    /// The business rules that call outside services (issue 7, jobs 12-15), called as the web
    /// framework calls them, each in a domain of its own against the outside-services stand-in.
    /// </summary>
    [Collection("integrations")]
    public class RulesOutsideTests
    {
        /// <summary>
        /// The ECN names the served patient file and appears in every lookup and update for that
        /// patient.
        /// </summary>
        private const string Jane = "11111111-1111-1111-1111-111111111111";
        private readonly IntegrationsFixture fixture;

        public RulesOutsideTests(IntegrationsFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Read inside the run, so the value comes from the fixture's configuration.
        /// </summary>
        private static string Db => ConfigurationManager.AppSettings["connectionString"];

        /// <summary>
        /// The account file holds the client id and secret. The patient file, named by ECN, is the
        /// vendor's answer: organization, names, email, birth date, setup date and device serial.
        /// </summary>
        private void BrasaVikPatient()
        {
            fixture.Put("brasavik/account.txt", "avx avx-secret");
            fixture.Put("brasavik/patients/" + Jane + ".json", "{\"ecn\":\"" + Jane + "\",\"org\":{\"name\":\"North Sleep\",\"id\":\"10\"},\"firstName\":\"Jane\",\"lastName\":\"Doe\","
                + "\"email\":\"jane@example.com\",\"dob\":\"1970-05-06\",\"setupDate\":\"2026-01-02\",\"prescription\":{\"device\":{\"serialNo\":\"2233\"}}}");
        }

        /// <summary>
        /// The rule appends prefill values to ResultNavigateURL; the instruction is added to the
        /// result string so an empty one shows as a trailing space.
        /// </summary>
        private static void SearchByEcn()
        {
            Waf.Request("");
            var find = Waf.Find(Db, "administrator", "BrasaVikPatient", "ECN=" + Jane);
            find.SearchName = "BrasaVikPatientSearchByECN";
            find.ResultNavigateURL = "wafForm.aspx?_act=New&_tab=Patient";
            var result = new BrasaVikPatientSearchRules().CanExecute(ref find);
            IntegrationsFixture.Result(result + " " + find.ResultNavigateURL + " " + find.Instruction);
        }

        /// <summary>
        /// The patient AVX gives for the ECN is stored, and as no patient is linked to it yet, the
        /// result opens a new patient prefilled from the stored row.
        /// </summary>
        [Fact]
        public void BrasaVikPatientIsFetchedStoredAndOfferedAsNew()
        {
            // P is 0, so no patient is linked yet; BrasaVikPatient 3 is the stored row's key,
            // which becomes _fky=3 in the new-patient URL.
            fixture.Reset("> FROM BrasaVikPatient R\n| P:int | BrasaVikPatient:int | LastName | FirstName | DOB:datetime | Email\n| 0 | 3 | Doe | Jane | 1970-05-06 | jane@example.com\n");
            BrasaVikPatient();

            // The prefill values come from the stored row, with the @ in the email encoded as %40.
            Assert.Equal("Continue wafForm.aspx?_act=New&_tab=Patient&_fky=3&_ln=Doe&_fn=Jane&_dob=1970-05-06&_email=jane%40example.com ", fixture.Run(SearchByEcn));
            var log = fixture.DbLog();
            Assert.Contains("EXEC sp_UpsertBrasaVikPatient '" + Jane + "' , 'North Sleep' , 'Jane' , 'Doe' , 'jane@example.com' , '1970-05-06' , '2026-01-02' , '2233' , 7", log);
            // The join uses manufacturer code 2, the same code the device popup offers for
            // BrasaVik.
            Assert.Contains("LEFT JOIN Patient P ON P.DMEDevicePatientId = R.ECN AND P.DMEDeviceManufacturer=2 WHERE ECN = '" + Jane + "'", log);
        }

        /// <summary>
        /// Two saves are made on one rules instance. The first is a vendor 2 device with serial
        /// 2233 and a lower-case last name on patient 501. The second is a vendor 1 device with no
        /// serial on patient 601, found by name and birth date.
        /// </summary>
        private static void LinkDevices()
        {
            Waf.Request("");
            var rules = new PatientDMEDevicePopupRules();
            var isNew = false;
            var written = "";
            foreach (var vendor in new[] { "2|2233|doe", "1||Doe" })
            {
                var fields = vendor.Split('|');
                var record = Waf.Record(Db, "administrator", "DMEDeviceManufacturer=" + fields[0], "DMEDeviceSerialNumber=" + fields[1], "LastName=" + fields[2], "FirstName=Jane", "DOB=1970-05-06");
                // The primary key picks which patient row the link is written to.
                record.PrimaryKeyValue = fields[0] == "2" ? "501" : "601";
                written += rules.CanWrite(ref record, ref isNew) + " " + record.ErrorText + "|";
            }
            IntegrationsFixture.Result(written);
        }

        /// <summary>
        /// The device popup's save finds the BrasaVik patient by serial and birth date, checks the
        /// last name, links them and marks the integration complete; the Philips patient is found
        /// by name and birth date and linked with the device Philips has registered to them.
        /// </summary>
        [Fact]
        public void DevicePopupLinksThePatientFoundByTheVendor()
        {
            // No extra script is added to the seed, so only its vendor 1 answers apply; they
            // supply the G1 id and DS100 serial seen in the update.
            IntegrationsPhilipsTests.Seed(fixture, "");
            BrasaVikPatient();

            // Both saves return cwError even though both links are written; the first carries the
            // associated message with the ECN and the second has no error text.
            Assert.Equal("cwError " + M("ERR_CPAP_PATIENT_ASSOCIATED", Jane) + ".|cwError |", fixture.Run(LinkDevices));
            var log = fixture.DbLog();
            // The stored last name differs only in case from the vendor's, and the link is still
            // written.
            Assert.Contains("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = '" + Jane
                + "', DMEDeviceManufacturer = '2', DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = '2233' WHERE Patient=501", log);
            Assert.Contains("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = 'G1', DMEDeviceManufacturer = '1', "
                + "DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = 'DS100' WHERE Patient=601", log);
            // A single integrator update is posted, keyed by the ECN and the client id, marking
            // the integration complete.
            Assert.Equal(Jane + " cloudpat {\"integrator\":{\"status\":\"complete\"}}", Assert.Single(fixture.Received("brasavik/integrators.txt")));
        }

        private static void ImportPhilipsFile()
        {
            Waf.Request("");
            var rules = Waf.Rule<BusinessRulesBase>("PhilipsImportPopupRules");
            var record = Waf.Record(Db, "administrator", "ParentUrl", "ImportFile=outside-philips.csv");
            var isNew = true;
            // CanDisplay runs before CanWrite, as the framework does. The file name is taken
            // relative to the upload folder under Waf.Dir.
            rules.CanDisplay(ref record);
            IntegrationsFixture.Result(rules.CanWrite(ref record, ref isNew) + " " + record.Fields["ParentUrl"].Value);
        }

        /// <summary>
        /// An imported patient with no device yet is found at Philips, linked, and reported in the
        /// log written over the file.
        /// </summary>
        [Fact]
        public void PhilipsImportLinksAPatientWithNoDeviceYet()
        {
            // DMEDevicePatientId is NULL, so patient 601 has no device yet and is looked up at the
            // vendor.
            IntegrationsPhilipsTests.Seed(fixture, "> DOB = '1970-05-06' AND LastName = 'Doe'\n| Patient:int | FirstName | Office:int | ChartID | DMEDevicePatientId\n| 601 | Jane | 12 | CH-1 | NULL\n");
            var file = Path.Combine(Waf.Dir, "files", "temp", "outside-philips.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, new[] { "Name,Date of Birth", "\"Doe, Jane\",05/06/1970" });

            // _imppapOK=1|0|file counts one linked row and none failed; compare 0|2 in the page
            // tests, where both rows failed.
            Assert.Equal("Handled https://127.0.0.1/wafForm.aspx?_act=Search&_tab=Patient&_sea=PatientSearchAdmin&&_imppapOK=1|0|outside-philips.csv", fixture.Run(ImportPhilipsFile));
            Assert.Contains("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = 'G1', DMEDeviceManufacturer = 1, DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = 'DS100' WHERE Patient=601",
                fixture.DbLog());
            // The data row is rewritten quoted, with office 12, chart id, patient key, result and
            // device serial appended.
            Assert.Equal("\"Doe, Jane\",\"05/06/1970\",\"12\",\"CH-1\",\"601\",\"Success\",\"DS100\"", File.ReadAllLines(file)[1]);
        }

        /// <summary>
        /// Refresh on the company search reloads every company, and Refresh on the office search
        /// for company 5 reloads only its offices. StartComplianceBatch then reuses the same office
        /// search.
        /// </summary>
        private static void RefreshPhilipsLists()
        {
            Waf.Request("_ean=Refresh");
            var companies = Waf.Find(Db, "administrator", "PhilipsCompany");
            new PhilipsCompanySearchRule().CanExecute(ref companies);
            var offices = Waf.Find(Db, "administrator", "PhilipsOffice", "PhilipsCompany=5");
            new PhilipsOfficeSearchRule().CanExecute(ref offices);
            Waf.Request("_ean=StartComplianceBatch");
            new PhilipsOfficeSearchRule().CanExecute(ref offices);
        }

        /// <summary>
        /// The companies and their offices Philips lists replace the stored ones, one company's
        /// offices are refreshed on their own, and the compliance batch is started.
        /// </summary>
        [Fact]
        public void PhilipsListsAreRefreshedAndTheComplianceBatchStarted()
        {
            // The compliance batch asks for the patient with stored id G1. The requested start is
            // the day after its ComplianceDate, and the end is seven days after the start.
            IntegrationsPhilipsTests.Seed(fixture, "> SELECT TOP\\(1\\) AccessKey\n| AccessKey\n| K1\n> FROM Patient WHERE DMEDevicePatientId IS NOT NULL\n| Patient | DMEDevicePatientId | ComplianceDate:datetime\n| 601 | G1 | 2026-03-01\n");
            fixture.Put("philips/companies.xml", "<Companies><Company><Name>Acme DME</Name><CreateUpdatePatients>true</CreateUpdatePatients><AccessKey>K1</AccessKey>"
                + "<Offices><Office><OfficeName>Austin</OfficeName><City>Austin</City><OfficeGUID>O1</OfficeGUID></Office></Offices></Company></Companies>");

            fixture.Run(RefreshPhilipsLists);

            var log = fixture.DbLog();
            // The offices are inserted right after their company, so SCOPE_IDENTITY links them to
            // the company row just created.
            Assert.Contains("DELETE FROM PhilipsCompany DELETE FROM PhilipsOffice INSERT INTO PhilipsCompany(Name, CreateUpdatePatients, AccessKey) VALUES('Acme DME', 1, 'K1') "
                + "INSERT INTO PhilipsOffice(Name, Address1, Address2, City, State, PostalCode, ContactName, GUID, PhilipsCompany) VALUES('Austin', NULL, NULL, 'Austin', NULL, NULL, NULL, 'O1', (SELECT SCOPE_IDENTITY()))", log);
            // The single-company refresh writes the company key taken from the search field,
            // quoted as '5'.
            Assert.Contains("DELETE FROM PhilipsOffice WHERE PhilipsCompany = 5 INSERT INTO PhilipsOffice(Name, Address1, Address2, City, State, PostalCode, ContactName, GUID, PhilipsCompany) "
                + "VALUES('Austin', NULL, NULL, 'Austin', NULL, NULL, NULL, 'O1', '5')", log);
            Assert.Contains("GET /philips/PayerIntegrationExternal.v001/Patient/T1/Compliance?StartDate=2026-03-02&EndDate=2026-03-09", fixture.Received("requests.log"));
        }
    }
}
