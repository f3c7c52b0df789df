/*
 * Calls the web framework's rule classes directly, one rule and scenario per test. Records and
 * searches come from the Waf helpers in RulesTests, the request from Waf.Request, and connections
 * from Waf.Db. Waf.Db answers SQL that matches each "> " pattern with the rows below it, and
 * Waf.Sent returns the statements in order. The tests check what a rule leaves on the record or
 * search: where clauses, URLs, field options and messages, plus the SQL it sent and any files it
 * rewrote. M returns the localized text for a message key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Dradelor.CloudPAT.Utils.Ajax;
using Dradelor.CloudPAT.Utils.Localization;
using Dradelor.CloudPAT.Utils.Rules;
using WAFdbComponents;
using Xunit;
using static Server.Tests.RulesTests;

namespace Server.Tests
{
    /// <summary>
    /// The business rules (issue 7, jobs 10-18) called as the web framework calls them.
    /// </summary>
    [Collection("Rules")]
    public class RulesPagesTests
    {
        /// <summary>
        /// The pool login details URL with pool 4 as the foreign key; the rules append either
        /// _nxtpky and an action, or _pky and a message.
        /// </summary>
        private const string Row = "wafForm.aspx?_act=Open&_tab=InterpreterPoolLogin&_for=InterpreterPoolLoginDetails&_fcl=InterpreterPool&_fky=4&";

        /// <summary>
        /// Pool login 900 in pool 4, with the manager flag field and two linked lists: results
        /// carry a Release action and the queue a Pull action. Save and Delete are added so the
        /// tests can see which actions a role keeps.
        /// </summary>
        private static dbRecord PoolLogin(string connectionString, string role)
        {
            var record = Waf.Record(connectionString, role, "IsManagerOrAdmin")
                .Linked("ResultsForInterpreterPoolLoginDetails", "IsAllowPtInfoForIp", "Release")
                .Linked("QueueForInterpreterPoolLoginDetails", "IsAllowPtInfoForIp", "Pull");
            record.PrimaryKeyValue = "900";
            record.ForeignKeyValue = "4";
            record.Actions.Add("Save");
            record.Actions.Add("Delete");
            return record;
        }

        /// <summary>
        /// The rule redirects through HttpContext.Current, which is static. It is set only for this
        /// call and cleared in finally, so later tests never see this context. A null return means
        /// no redirect happened.
        /// </summary>
        private static string Display(HttpContext context, dbRecord record)
        {
            HttpContext.Current = context;
            try
            {
                new InterpreterPoolLoginDetailsRules().CanDisplay(ref record);
                return context.Response.RedirectLocation;
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        [Fact]
        public void ManagerPullsAQueuedStudyToAReviewerAndReturnsToTheRow()
        {
            // The assign procedure returns code 0, study 5001 and reviewer 12. The study count is
            // 1, and the login lookup returns its columns with no rows.
            var cs = Waf.Db("> sp_AssignResultInterpreterPoolLogin", "| rc:int | study:int | reviewer:int", "| 0 | 5001 | 12",
                "> FROM Study WHERE", "| Count:int", "| 1", "> FROM Login Where", "| FullName | Email");
            var context = Waf.Request("_ean=Pull&_nxtpky=31", "10.1.2.3");
            var record = PoolLogin(cs, "Specialist");
            var queue = record.LinkedRecords["QueueForInterpreterPoolLoginDetails"];
            // A where clause already on the queue must be kept when the rule adds its own.
            queue.WhereClause = "Result.Locked = 0";

            new InterpreterPoolLoginDetailsRules().CanRead(ref record);

            // Exactly three statements run, in this order: the assignment, the analysis file check
            // on the study, and the reviewer lookup limited to logins with Notify set.
            Assert.Equal(new[] { "EXEC sp_AssignResultInterpreterPoolLogin 900, 31, 7, 0", "SELECT COUNT(Study) FROM Study WHERE Study.Study=5001 AND Study.AnalysisFile IS NOT NULL",
                "SELECT FullName,Email FROM Login Where Login = 12 AND Notify = 1" }, Waf.Sent(cs));
            Assert.Equal(M("INFO_ASSIGN_RESULT_LOGIN_SUCCESS"), record.Instruction);
            Assert.Null(record.ErrorText);
            // The primary key moves to pool login 31, so the redirect opens the row the study was
            // pulled to.
            Assert.Equal("31", record.PrimaryKeyValue);
            var pulled = record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"];
            Assert.Equal("Result.Review = (SELECT Login FROM InterpreterPoolLogin WHERE InterpreterPoolLogin = 31)", pulled.WhereClause);
            Assert.Equal(Row + "_nxtpky=31&_ean=release", pulled.RowActions["Release"].Url);
            Assert.Equal(Row + "_nxtpky=31&_ean=pull", queue.RowActions["Pull"].Url);
            // The rule's condition is joined to the existing clause with "And".
            Assert.Equal("Result.Locked = 0 And Result.Review IS NULL", queue.WhereClause);
            Assert.Equal("InterpreterPool4", queue.ForeignKeyColumn + queue.ForeignKeyValue);
            Assert.Contains("('Specialist',167838211)", queue.Fields["IsAllowPtInfoForIp"].DBColumnName);
            Assert.Contains("InterpreterPoolLogin.InterpreterPool = 4 AND InterpreterPoolLogin.Login = 7", Flat(record.Fields["IsManagerOrAdmin"].DBColumnName));

            Assert.Equal("/" + Row + "_pky=31&_msg=" + M("INFO_ASSIGN_RESULT_LOGIN_SUCCESS"), Display(context, record));
        }

        [Fact]
        public void RefusedReleaseTravelsToTheRedirectedPage()
        {
            // Return code 2 maps to the ERR_RELEASE_RESULT_LOGIN2 message.
            var cs = Waf.Db("> sp_ReleaseResult", "| rc:int | study:int | reviewer:int", "| 2 | 5001 | 12");
            var context = Waf.Request("_ean=release&_nxtpky=31");
            var record = PoolLogin(cs, "Customer Service");

            new InterpreterPoolLoginDetailsRules().CanRead(ref record);

            Assert.Equal("EXEC sp_ReleaseResult 900, 7, 1", Waf.Sent(cs).Single());
            // The refusal is not set as an instruction; it reaches the user only through _msg on
            // the redirect.
            Assert.Null(record.Instruction);
            Assert.Equal("/" + Row + "_pky=31&_msg=" + M("ERR_RELEASE_RESULT_LOGIN2"), Display(context, record));
        }

        [Fact]
        public void OnlyManagersAndAdministratorsSeeThePoolLoginAndOnlyAdministratorsEditIt()
        {
            // A _msg on the request is shown as the record's error text, as the admin record shows
            // below.
            var context = Waf.Request("_msg=" + HttpUtility.UrlEncode(M("ERR_RELEASE_RESULT_LOGIN2")));
            var admin = PoolLogin(Waf.Db(), "Administrator");
            var manager = PoolLogin(Waf.Db(), "Specialist");
            var other = PoolLogin(Waf.Db(), "Specialist");
            new InterpreterPoolLoginDetailsRules().CanRead(ref admin);
            // The administrator's column is executed as SQL through a scripted answer, proving the
            // rule rewrote it to a constant query; the others get their values directly.
            admin.Fields["IsManagerOrAdmin"].Value = Convert.ToString(CommonDb.ExecuteScalar(Waf.Db("> SELECT", "| IsManagerOrAdmin:decimal", "| 1.0"), "SELECT " + admin.Fields["IsManagerOrAdmin"].DBColumnName));
            manager.Fields["IsManagerOrAdmin"].Value = "1";
            other.Fields["IsManagerOrAdmin"].Value = "0";

            Assert.Equal("(SELECT 1.0)", admin.Fields["IsManagerOrAdmin"].DBColumnName);
            // ?? evaluates each next call only when the previous one returned null, so a null
            // result means all three displays ran without redirecting.
            Assert.Null(Display(context, admin) ?? Display(context, manager) ?? Display(context, other));
            Assert.Equal(M("ERR_RELEASE_RESULT_LOGIN2"), admin.ErrorText);
            Assert.Equal(new[] { "Save", "Delete" }, admin.Actions.Select(a => a.Name));
            // A value of 1 for a non-administrator removes every action, leaving the record
            // read-only.
            Assert.Empty(manager.Actions);
            Assert.Equal("You are not authorized to display this record", other.ErrorText);
            Assert.Equal(CanDisplayEnum.Yes, new ResultsForInterpreterPoolLoginDetailsRules().CanDisplay(ref admin));
        }

        [Fact]
        public void ResultStatusPickerAddsThePoolsStatuses()
        {
            // A null connection is enough because the rule builds the clause without querying.
            var find = Waf.Find(null, "specialist", "ResultStatus");
            var rules = new ResultStatusSearchAJAXRules();
            Waf.Request("_ip=4");
            rules.CanExecute(ref find);
            var pool = find.AdditionalWhereClause;
            // "4;DROP" is not a whole number, so the pool clause is dropped; running on the same
            // search replaces the clause instead of appending to it.
            Waf.Request("_ip=4;DROP");
            rules.CanExecute(ref find);

            Assert.Equal("ResultStatus.ResultStatus IN (1,3) OR ResultStatus.InterpreterPool = 4", pool);
            Assert.Equal("ResultStatus.ResultStatus IN (1,3)", find.AdditionalWhereClause);
        }

        [Fact]
        public void BrasaVikSearchTakesTheEcnOfTheStoredPatient()
        {
            // The stored patient with key 3 has ECN 7d3e2a.
            var cs = Waf.Db("> FROM BrasaVikPatient WHERE BrasaVikPatient", "| ECN", "| 7d3e2a");
            var rules = new BrasaVikPatientSearchRules();
            Waf.Request("_pky=3&_msg=Patient saved");
            var find = Waf.Find(cs, "administrator", "BrasaVikPatient", "ECN");
            find.SearchName = "BrasaVikPatientSearchByECN";

            Assert.Equal(CanDisplaySearchEnum.CanDisplaySearch, rules.CanDisplaySearch(ref find));
            Assert.Equal("7d3e2a", find.Fields["ECN"].Value);
            Assert.Equal("Patient saved", find.Instruction);
            Assert.Equal("SELECT ECN FROM BrasaVikPatient WHERE BrasaVikPatient = 3", Waf.Sent(cs).Single());

            // An _ecn on the request takes the place of the stored ECN.
            Waf.Request("_pky=3&_ecn=51aa09");
            rules.CanDisplaySearch(ref find);
            Assert.Equal("51aa09", find.Fields["ECN"].Value);
            find.Fields["ECN"].Value = "";
            // An empty ECN puts the error on the field but still lets the search continue.
            Assert.Equal(CanExecuteEnum.Continue, rules.CanExecute(ref find));
            Assert.Equal("ECN is required.", find.Fields["ECN"].ErrorText);
        }

        [Fact]
        public void PatientSearchIsPrefilledFromTheBrasaVikPatient()
        {
            var rules = Waf.Rule<SearchRulesBase>("AddPatientToBrasaVikPatientSearchRules");
            // _pky becomes the _fky field. The apostrophe and the @ arrive URL-encoded, and the
            // birth date comes in ISO form.
            Waf.Request("_pky=3&_fn=Ann&_ln=O%27Lee&_dob=1960-02-03&_email=ann%40example.com");
            var find = Waf.Find(null, "administrator", "Patient", "_fky", "FirstName", "LastName", "DOB", "Email");
            find.Fields["DOB"].FieldType = FieldTypeEnum.Date;
            find.Actions.Add("AssignBrasaVikAndReturn");

            Assert.Equal(CanExecuteEnum.Continue, rules.CanExecute(ref find));
            // Because DOB is a Date field, the ISO date is shown as 02/03/1960; the encoded values
            // are decoded.
            Assert.Equal("3|Ann|O'Lee|02/03/1960|ann@example.com", string.Join("|", find.Fields.Select(f => f.Value)));
            Assert.Equal("wafForm.aspx?_act=AssignBrasaVikPatient&_fky=3", find.Actions["AssignBrasaVikAndReturn"].Url);

            // This request, with another key and a slash-form date, is refused, and the
            // empty-result message says why.
            Waf.Request("_pky=4&_dob=02/03/1960");
            Assert.Equal(CanExecuteEnum.AccessDenied, rules.CanExecute(ref find));
            Assert.Equal("Invalid parameters", find.ResultEmptyMessage);
        }

        [Fact]
        public void DevicePopupOffersTheOfficesVendorAndHidesARestrictedPatient()
        {
            // Office 12 enables only vendor 1; the restriction function returns 0, so the patient
            // is IP-restricted for this caller.
            var cs = Waf.Db("> FROM Office WHERE Office", "| IsPhilipsDME:bool | IsBrasaVikDME:bool", "| 1 | 0", "> ufn_IsAllowPtInfoForIp", "| A:int", "| 0");
            // ParentTable, ParentForm and ParentId are combined into the ParentUrl back to the
            // patient's details.
            Waf.Request("ParentTable=Patient&ParentForm=PatientDetails&ParentId=501", "10.1.2.3");
            var record = Waf.Record(cs, "Provider", "Office=12", "DMEDeviceManufacturer", "ParentUrl", "IsDMEActive=1", "FirstName=Ann", "LastName", "DOB",
                "DMEDeviceSerialNumber", "Patient");
            record.Title = "Patient";
            var rules = new PatientDMEDevicePopupRules();

            Assert.Equal(CanDisplayEnum.Yes, rules.CanDisplay(ref record));
            Assert.True(record.KeepPreviousXsrf);
            // Display sends just two queries: the office's vendor flags, then the restriction
            // check with office, IP as an integer and the lower-cased role.
            Assert.Equal(new[] { "SELECT IsPhilipsDME, IsBrasaVikDME FROM Office WHERE Office = '12'", "SELECT dbo.ufn_IsAllowPtInfoForIp('12',167838211,'provider')" }, Waf.Sent(cs));
            var vendor = record.Fields["DMEDeviceManufacturer"];
            // With only one vendor enabled, it is the only choice and is preselected, while
            // OriginalValue stays empty.
            Assert.Equal("1|Philips Respironics|1|", vendor.ValidValues + "|" + vendor.Value + "|" + vendor.OriginalValue);
            Assert.Equal("WafForm.aspx?_act=Open&_tab=Patient&_for=PatientDetails&_pky=501", record.Fields["ParentUrl"].Value);
            // IsDMEActive=1 makes the popup say a device is already associated.
            Assert.Equal(M("INFO_PAP_ASSOCIATED_ALREADY"), record.Instruction);
            Assert.Equal("Patient (IP-restricted)", record.Title);
            Assert.True(record.Fields["Office"].get_OptionSet(FieldOptions.hide));
            // Name fields gray out when the record is locked, but serial and patient do not.
            Assert.True(record.Fields["FirstName"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
            Assert.False(record.Fields["DMEDeviceSerialNumber"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
            Assert.False(record.Fields["Patient"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));

            Assert.False(rules.IsValid(ref record, true));
            Assert.Equal(M("ERR_CPAP_ENTER_NAME_DOB_SN"), record.ErrorText);
        }

        [Fact]
        public void DevicePopupVendorChoiceAndChecksBeforeAnyVendorCall()
        {
            // Three office answers in turn: both vendors, only vendor 2, and no row at all. The
            // restriction check returns 1, so the title is left alone.
            var cs = Waf.Db("> FROM Office", "| IsPhilipsDME:bool | IsBrasaVikDME:bool", "| 1 | 1", "> FROM Office", "| IsPhilipsDME:bool | IsBrasaVikDME:bool", "| 0 | 1",
                "> FROM Office", "| IsPhilipsDME:bool | IsBrasaVikDME:bool", "> ufn_IsAllowPtInfoForIp", "| A:int", "| 1");
            Waf.Request("");
            var rules = new PatientDMEDevicePopupRules();
            var offered = new string[3];
            for (var i = 0; i < 3; i++)
            {
                // Only the third record presets vendor 2, and its office offers none, so the
                // choice is cleared.
                var record = Waf.Record(cs, "administrator", "Office=12", "DMEDeviceManufacturer=" + (i == 2 ? "2" : ""), "ParentUrl=back.aspx", "IsDMEActive");
                rules.CanDisplay(ref record);
                offered[i] = record.Fields["DMEDeviceManufacturer"].ValidValues + "=" + record.Fields["DMEDeviceManufacturer"].Value + " " + record.Fields["ParentUrl"].Value;
            }
            var device = Waf.Record(cs, "administrator", "DMEDeviceManufacturer=2", "DMEDeviceSerialNumber", "LastName=Lee", "DOB=not a date");
            var isNew = false;

            // With both vendors the first is preselected; with one it is that one; with none the
            // list and value are empty.
            Assert.Equal(new[] { "1|Philips Respironics,2|BrasaVik AirView=1 back.aspx", "2|BrasaVik AirView=2 back.aspx", "= back.aspx" }, offered);
            Assert.False(rules.IsValid(ref device, true));
            Assert.Equal(M("ERR_CPAP_ENTER_SN"), device.ErrorText);
            device.Fields["DMEDeviceSerialNumber"].Value = "23161234567";
            Assert.True(rules.IsValid(ref device, true));
            Assert.Equal(CanWriteEnum.cwError, rules.CanWrite(ref device, ref isNew));
            // The bad date passes IsValid and is caught only by CanWrite, on the DOB field.
            Assert.Equal("Please enter a valid date.", device.Fields["DOB"].ErrorText);
            device.Fields["DMEDeviceManufacturer"].Value = "";
            Assert.Equal(CanWriteEnum.cwError, rules.CanWrite(ref device, ref isNew));
            // With no vendor chosen, CanWrite stops with the manufacturer message.
            Assert.Equal(M("ERR_CPAP_ENTER_MANUFACTURER"), device.ErrorText);
            // Six statements are the two sent by each of the three displays, so IsValid and
            // CanWrite sent no SQL of their own.
            Assert.Equal(6, Waf.Sent(cs).Length);
        }

        /// <summary>
        /// Writes the file to files/temp under Waf.Dir, the folder the import rules read from, and
        /// returns its full path.
        /// </summary>
        private static string Upload(string name, params string[] lines)
        {
            var folder = Path.Combine(Waf.Dir, "files", "temp");
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, name), lines);
            return Path.Combine(folder, name);
        }

        [Fact]
        public void PatientCsvImportInsertsNewPatientsAndReportsEachRow()
        {
            // Two title rows come before the header on row 3. CH-1 is new, and CH-2 already exists
            // in its office.
            var file = Upload("rules-patients.csv", "Patient import,,,,,,", ",,,,,,", "Patient ID,Name,Office,Referring Physician,Date of Birth,Gender,Insurance Coverage",
                "CH-1,\"Lee, Ann\",Main Clinic,\"Roe, Jim\",02/03/1960,Female,Acme", "CH-2,\"Poe, Ed\",Main Clinic,,03/04/1970,Male,");
            // Offices, providers, insurances and statuses are resolved by name in one query each.
            // The chart id pattern appears twice: the first row gets 0 and the second gets 1, as
            // the report shows.
            var cs = Waf.Db("> FROM Office T", "| Key:int | Value | Office:int", "| 12 | Main Clinic | 0", "> FROM Provider T", "| Key:int | Value | Office:int", "| 34 | Roe, Jim | 12",
                "> FROM Insurance T", "| Key:int | Value | Office:int", "| 3 | Acme | 0", "> FROM Status T", "| Key:int | Value | Office:int", "| 1 | CREATED | 0",
                "> ^sqlCheckChartID|^SELECT.*ChartID", "| Count:int", "| 0", "> ^sqlCheckChartID|^SELECT.*ChartID", "| Count:int", "| 1", "> ^INSERT INTO Patient", "= 1");
            Waf.Request("");
            var rules = Waf.Rule<BusinessRulesBase>("PatientImportPopupRules");
            var record = Waf.Record(cs, "Provider", "ParentUrl", "ImportFile=rules-patients.csv");
            record.Actions.Add("ReturnToList");
            var isNew = true;

            rules.CanDisplay(ref record);
            Assert.Equal(CanWriteEnum.Handled, rules.CanWrite(ref record, ref isNew));

            Assert.Equal("", record.ErrorText);
            Assert.Equal("PatientSearch", record.Actions["ReturnToList"].SearchName);
            // _impOK=1|1|file counts one inserted row and one failed.
            Assert.Equal("https://127.0.0.1/wafForm.aspx?_act=Search&_tab=Patient&_sea=PatientSearch&&_impOK=1|1|rules-patients.csv", record.Fields["ParentUrl"].Value);
            var sent = Waf.Sent(cs);
            Assert.Equal("SELECT T.Office AS [Key], T.Name AS [Value], 0 AS [Office] FROM Office T WHERE T.Name IN ('Main Clinic') AND T.Active = 1", sent[0]);
            Assert.Matches(@"^INSERT INTO Patient \(Organization, ChartID, .* VALUES \(1,'CH-1',.*,'Lee',12,34,'1960-02-03','Female',3,NULL,1,", sent.Single(s => s.StartsWith("INSERT")));
            // The file is rewritten with a Result column; padding rows gain an empty cell, so
            // their comma count grows by one.
            Assert.Equal(new[] { "Patient import,,,,,,,", ",,,,,,,", "Patient ID,Name,Office,Referring Physician,Date of Birth,Gender,Insurance Coverage,Result",
                "CH-1,\"Lee, Ann\",Main Clinic,\"Roe, Jim\",02/03/1960,Female,Acme,\"Success\"",
                "CH-2,\"Poe, Ed\",Main Clinic,,03/04/1970,Male,,\"Patient CH-2 already exists for office Main Clinic\"" }, File.ReadAllLines(file));
        }

        [Fact]
        public void ImportsRefuseFilesOutsideTheUploadFolderOrNotLoadable()
        {
            // The file has only two rows, so the patient import finds no header on row 3, and the
            // other import finds no date of birth column.
            Upload("rules-broken.csv", "Name", "\"Lee, Ann\"");
            Waf.Request("");
            var isNew = true;
            // Each import gets an empty name, a path climbing out of the upload folder, and the
            // broken file; the first two cannot be found.
            var messages = new[] { "PatientImportPopupRules", "PhilipsImportPopupRules" }.SelectMany(name => new[] { "", "../../rules-db-1.txt", "rules-broken.csv" }.Select(file =>
            {
                var record = Waf.Record(Waf.Db(), "Administrator", "ParentUrl", "ImportFile=" + file);
                record.Actions.Add("ReturnToList");
                var rules = Waf.Rule<BusinessRulesBase>(name);
                rules.CanDisplay(ref record);
                Assert.Equal(CanWriteEnum.Handled, rules.CanWrite(ref record, ref isNew));
                // On failure the return URL carries no result counts.
                Assert.Equal("https://127.0.0.1/wafForm.aspx?_act=Search&_tab=Patient&_sea=PatientSearchAdmin&", record.Fields["ParentUrl"].Value);
                return record.ErrorText;
            })).ToArray();

            Assert.Equal(new[] { M("ERR_IMPORT_CANNOT_FIND_FILE"), M("ERR_IMPORT_CANNOT_FIND_FILE"), "No header was found on row 3 of the file.",
                M("ERR_IMPORT_CANNOT_FIND_FILE"), M("ERR_IMPORT_CANNOT_FIND_FILE"), "Missing the following mandatory columns: date of birth" }, messages);
        }

        [Fact]
        public void PhilipsCsvImportWritesItsLogOverTheFile()
        {
            var file = Upload("rules-philips.csv", "Name,Date of Birth", "\"Lee, Ann\",02/03/1960", "\"Poe, Ed\",03/04/1970");
            // The first birth date lookup returns no rows. The second finds patient 502, which
            // already has a device id, so no vendor lookup follows and only two queries are sent.
            var cs = Waf.Db("> DOB = '1960-02-03'", "| Patient:int | FirstName | Office:int | ChartID | DMEDevicePatientId",
                "> DOB = '1970-03-04' AND LastName = 'Poe'", "| Patient:int | FirstName | Office:int | ChartID | DMEDevicePatientId", "| 502 | Ed | 12 | CH-2 | 9f0c");
            Waf.Request("");
            var rules = Waf.Rule<BusinessRulesBase>("PhilipsImportPopupRules");
            var record = Waf.Record(cs, "Administrator", "ParentUrl", "ImportFile=rules-philips.csv");
            var isNew = true;

            rules.CanDisplay(ref record);
            Assert.Equal(CanWriteEnum.Handled, rules.CanWrite(ref record, ref isNew));

            // 0|2 means nothing was linked and both rows failed.
            Assert.Equal("https://127.0.0.1/wafForm.aspx?_act=Search&_tab=Patient&_sea=PatientSearchAdmin&&_imppapOK=0|2|rules-philips.csv", record.Fields["ParentUrl"].Value);
            Assert.Equal(2, Waf.Sent(cs).Length);
            Assert.Equal(new[] { "\"Name\",\"Date of Birth\",\"Office\",\"Patient ID\",\"UID\",\"Result\",\"Device Serial Number\"",
                "\"Lee, Ann\",\"02/03/1960\",,,,\"No patient found in CP.\",", "\"Poe, Ed\",\"03/04/1970\",\"12\",\"CH-2\",\"502\",\"Patient found, but it is already connected to a DME device.\"," },
                File.ReadAllLines(file));
        }

        [Fact]
        public void PhilipsOfficesAreFilteredByCompanyAndRefreshNeedsOne()
        {
            var cs = Waf.Db("> FROM PhilipsCompany WHERE", "| AccessKey", "| K-1");
            Waf.Request("");
            // The company value has spaces around it, which are trimmed in the clause the rule
            // adds.
            var find = Waf.Find(cs, "administrator", "PhilipsOffice", "PhilipsCompany= 5 ");
            find.AdditionalWhereClause = "Active = 1";
            var companies = Waf.Find(cs, "administrator", "PhilipsCompany");

            Assert.Equal(CanExecuteEnum.Continue, new PhilipsOfficeSearchRule().CanExecute(ref find));
            Assert.Equal(CanExecuteEnum.Continue, new PhilipsCompanySearchRule().CanExecute(ref companies));
            // The company condition is appended to the existing clause with AND.
            Assert.Equal("Active = 1 AND PhilipsCompany = 5", find.AdditionalWhereClause);
            // The office rule reads the company's access key; the company search sends nothing.
            Assert.Equal("SELECT TOP(1) AccessKey FROM PhilipsCompany WHERE PhilipsCompany = 5", Waf.Sent(cs).Single());

            // Refresh needs a company, so clearing it fails validation with the same message on
            // the search and on the field.
            Waf.Request("_ean=Refresh");
            find.Fields["PhilipsCompany"].Value = "";
            find.Fields["PhilipsCompany"].RequiredErrorText = "Company is required.";
            Assert.False(new PhilipsOfficeSearchRule().IsValid(ref find, true));
            Assert.Equal("Company is required.|Company is required.", find.ErrorText + "|" + find.Fields["PhilipsCompany"].ErrorText);
        }

        /// <summary>
        /// The fields and URLs the widget drill-down rule reads; it builds the email action and the
        /// back link from ResubmitSearchURL and ResultNavigateURL.
        /// </summary>
        private static dbFind Widget(string connectionString, string role)
        {
            var find = Waf.Find(connectionString, role, "Patient", "Status", "Insurance", "Study", "ChartOrPatientID", "_office", "Email", "IsOptOutNotification",
                "LastSentNonComplianceEmail", "NamePrefix", "FirstName", "MiddleInitial", "LastName", "NameSuffix", "OfficeId");
            find.Actions.Add("NonComplianceEmail");
            find.ResubmitSearchURL = "wafForm.aspx?_act=Query&_sea=PatientByWidgetSearch";
            find.ResultNavigateURL = "wafForm.aspx?_act=Open&_tab=Patient";
            return find;
        }

        [Fact]
        public void WidgetDrillDownListsItsPatientsUnderItsTitleWithTheMailResult()
        {
            var cs = Waf.Db("> FROM Provider p WHERE p.Provider = 34 AND p.Organization = 1", "| FullName", "| Dr Jim Roe");
            // The title is built from the request: period 1001, no office, provider 34 and the
            // filter. _nceres carries the outcome of a mail run, shown in the instruction.
            Waf.Request("_filter=PatientsNotInCompliance&_period=1001&_provider=34&_nceres=[5,1,0,2,3,0,0,0,0]", "10.1.2.3");
            var find = Widget(cs, "customer service");
            var rules = new PatientByWidgetSearchRules();

            Assert.Equal(CanDisplaySearchEnum.CanDisplaySearch, rules.CanDisplaySearch(ref find));
            Assert.Equal(CanExecuteEnum.Continue, rules.CanExecute(ref find));

            Assert.Equal("Status.Organization = 1", find.Fields["Status"].FK_AdditionalWhereClause);
            Assert.Matches(@"^/wafForm.aspx\?_act=Query&_tab=Patient&_sea=PatientByWidgetSearch&_filter=\w+&_period=1001&_office=&_provider=34&_custom=&_ean=_ncemail$",
                find.Actions["NonComplianceEmail"].Url);
            Assert.Equal("List of Patients 1 week, in All my offices, referred by Dr Jim Roe, < 4h of use/night", find.ResultTitle);
            Assert.Contains("DECLARE @FilteredPatients TABLE(Patient int)", find.PreparationSql);
            Assert.Contains("_patients.Office IS NULL OR _patients.Office IN (", Flat(find.PreparationSql));
            Assert.Equal("JOIN @FilteredPatients filtered ON filtered.Patient = Patient.Patient", find.AlternateJoin.Trim());
            // The back link is ResubmitSearchURL URL-encoded into _back.
            Assert.Equal("wafForm.aspx?_act=Open&_tab=Patient&_back=wafForm.aspx%3F_act%3DQuery%26_sea%3DPatientByWidgetSearch", find.ResultNavigateURL);
            Assert.Equal(M("INFO_NON_COMPLIANCE_EMAIL_RESULT", "11", "5", null) + " | " + M("INFO_NON_COMPLIANCE_EMAIL_MISSING_PATIENT_DATA", "3", null) + " | "
                + M("INFO_NON_COMPLIANCE_EMAIL_NO_DATA", "3", null), find.Instruction);
            Assert.True(find.ExpandableFilters && find.ExpandableFiltersExpanded);
            // The chart id is shown only for offices the caller may see from this IP, passed as
            // the integer 167838211.
            Assert.StartsWith("IIF(Patient.Office IN (SELECT Office FROM [dbo].[ufn_GetAllowedOfficesForIp]('customer service',167838211)),Patient.ChartID,",
                find.Fields["ChartOrPatientID"].DBColumnName);
        }

        [Fact]
        public void WidgetMailLaunchStoppedMailAndBadParameters()
        {
            var rules = new PatientByWidgetSearchRules();
            // _ean=_ncemail launches the mail run: the mail action is removed, the search is
            // limited to office 12, and FetchSize is raised to 10000.
            Waf.Request("_filter=PatientsCarePathway_TxNotSetup&_period=2003&_office=12&_ean=_ncemail");
            var launch = Widget(Waf.Db(), "provider");
            rules.CanDisplaySearch(ref launch);
            rules.CanExecute(ref launch);
            // A non-zero last entry in _nceres means mailing was stopped, so an error is shown
            // instead of the instruction.
            Waf.Request("_filter=All&_period=1&_nceres=[0,0,0,0,0,0,0,0,2]");
            var stopped = Widget(Waf.Db(), "administrator");
            rules.CanExecute(ref stopped);
            // A period that is not a number cancels the search as invalid.
            Waf.Request("_filter=All&_period=week");
            var bad = Widget(Waf.Db(), "administrator");

            Assert.False(launch.Actions.Contains("NonComplianceEmail"));
            Assert.Equal("(Status.Office Is NULL Or Status.Office In (12,14))", launch.Fields["Status"].FK_AdditionalWhereClause);
            Assert.Equal(10000, launch.FetchSize);
            Assert.False(launch.Fields["Email"].get_OptionSet(FieldOptions.SearchDisable) || launch.Fields["OfficeId"].get_OptionSet(FieldOptions.SearchDisable));
            Assert.Equal("12", launch.Fields["_office"].GetSearchValues().Single());
            Assert.Equal(M("ERR_EMAILING_STOPPED"), stopped.ErrorText);
            Assert.Null(stopped.Instruction);
            Assert.Equal(CanExecuteEnum.DoCancel, rules.CanExecute(ref bad));
            Assert.Equal("Invalid parameters", bad.ResultEmptyMessage);
        }

        [Fact]
        public void PagesAndStringsAreLocalizedFromTheLanguageFile()
        {
            var file = Path.Combine(Waf.Dir, "xml\\Languages\\French.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The Save entry is limited to the Study module, which the modifier below is created
            // for.
            File.WriteAllText(file, "<resources><resource id=\"Patient\" value=\"Patient(e)\"/><resource id=\"LBL_DOB\" value=\"Date de naissance\"/>"
                + "<resource id=\"Save\" value=\"Enregistrer\" module=\"Study\"/></resources>");
            Waf.Request("");
            var profile = new srvProfile { Language = "French" };
            var page = new XmlDocument();
            page.LoadXml("<form TITLE=\"Patient\"><field LABEL=\"Birth date\" LABEL_RESOURCEID=\"lbl_dob\"/><field LABEL=\"Notes\"/></form>");
            var modifier = new ResourceModifier(profile, "Study");

            // Apply returns a translated copy and leaves the page alone. The list form then
            // changes the field labels in place. The label resource id matches its entry without
            // regard to case, and a field with no resource id keeps its label.
            var translated = modifier.Apply(page, "French");
            new ResourceModifier().Apply(page.DocumentElement.ChildNodes, profile);

            Assert.Equal("<form TITLE=\"Patient(e)\"><field LABEL=\"Date de naissance\" LABEL_RESOURCEID=\"lbl_dob\" /><field LABEL=\"Notes\" /></form>", translated.OuterXml);
            Assert.Equal("<form TITLE=\"Patient\"><field LABEL=\"Date de naissance\" LABEL_RESOURCEID=\"lbl_dob\" /><field LABEL=\"Notes\" /></form>", page.OuterXml);
            // "save" finds the Save entry without regard to case.
            Assert.Equal("Enregistrer|Patient|Enregistrer", modifier.LocalizeString("save") + "|" + modifier.LocalizeString("Patient") + "|" + modifier.LocalizeString("Enregistrer"));
            // English is the default language and German has no file, so both leave the page as it
            // is.
            Assert.Equal(page.OuterXml, modifier.Apply(page, "English").OuterXml);
            Assert.Equal(page.OuterXml, modifier.Apply(page, "German").OuterXml);
            Assert.Equal("Save", modifier.LocalizeString("Save", null, new srvProfile { Language = "English" }));
        }

        [Fact]
        public void NoProfileOrTheDefaultLanguageOrABusyLogLeaveTheTextAsItIs()
        {
            // Without a profile the text comes back unchanged.
            Assert.Equal("Save", new ResourceModifier().LocalizeString("Save"));
            Assert.Equal(CultureInfo.InvariantCulture, new ResourceModifier(new srvProfile { Language = "English" }, "Study").Culture);
            // The missing-resources log is held open with no sharing, so the modifier cannot write
            // to it; the lookup must still return the text.
            using (File.Open(Path.GetFullPath("C:\\Temp\\cp-missing-resources.xml"), FileMode.Append, FileAccess.Write, FileShare.None))
            {
                Assert.Equal("Save", new ResourceModifier("Study").LocalizeString("Save"));
            }
        }

        [Fact]
        public void AjaxTestCommandAnswersJson()
        {
            Func<string, string> call = query =>
            {
                var output = new StringWriter();
                // A new handler is built for each query and writes its answer into the
                // StringWriter that is returned.
                new AjaxHadler(new srvProfile(), new HttpRequest("", "http://127.0.0.1/ajax.aspx", query), new HttpResponse(output)).ProcessRequest();
                return output.ToString();
            };

            // %22 decodes to a quote, which is escaped in the JSON; the answer is p1 followed by
            // "22".
            Assert.Equal("{\"Rez\":\"a\\\"b22\"}", call("cmd=Test&p1=a%22b"));
            // The command "0" is answered the same way as Test, here giving "x22".
            Assert.Equal("{\"Rez\":\"x22\"}", call("cmd=0&p1=x"));
            // With no cmd, nothing is written.
            Assert.Equal("", call("p1=x"));
            Assert.Throws<ArgumentException>(() => call("cmd=Nope"));
            Assert.Throws<ArgumentNullException>(() => call("cmd=Test"));
        }
    }
}
