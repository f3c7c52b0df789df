/*
 * Runs the application's business-rule classes the way the web framework calls them, and checks
 * what each rule leaves behind. Each test sets the request action and caller address with
 * Waf.Request, and can script database replies with Waf.Db. It builds dbFind or dbRecord objects
 * with the Waf helpers, then calls the rule hooks in the framework's order: CanDisplaySearch
 * before CanExecute, CanRead before CanDisplay, IsValid before WriteComplete. It then asserts on
 * fields, options, titles, actions and the exact statements reported by Waf.Sent. Waf.Request
 * returns nothing, so rules read its effect from shared state, which must be set before the rule
 * calls.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Dradelor.CloudPAT.Utils.IPAddress;
using Dradelor.CloudPAT.Utils.Rules;
using WAFdbComponents;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The business rules (issue 7, jobs 1-9) called as the web framework calls them.
    /// </summary>
    [Collection("Rules")]
    public class RulesTests
    {
        private const string Allowed = "Patient.Office IN (SELECT Office FROM [dbo].[ufn_GetAllowedOfficesForIp]('Provider',167838211))";

        /// <summary>
        /// The metastore text of the key, filled with the arguments.
        /// </summary>
        internal static string M(string key, params object[] args)
        {
            // With no arguments the plain lookup is used, so a key's text is compared exactly as
            // stored. With arguments the text is filled in, as for the restricted-patient title
            // filled with patient key 501.
            return args.Length == 0 ? MetastoreStrings.GetMetastoreString(key) : MetastoreStrings.GetMetastoreStringFormat(key, args);
        }

        internal static string Flat(string sql)
        {
            // Collapses every run of spaces, tabs or line breaks into one space and trims the
            // ends. SQL the rules lay out over several lines then equals the one-line expected
            // text, e.g. "SELECT\r\n   COUNT(1)" becomes "SELECT COUNT(1)".
            return Regex.Replace(sql, @"\s+", " ").Trim();
        }

        [Fact]
        public void CsvExportForcesThePatientColumnsAndDatesTheTitle()
        {
            Waf.Request("_act=CsvSearch");
            var find = Waf.Find(Waf.Db(), "provider", "Patient", "DOB", "Office.Office", "AddressLine1", "Notes");

            // A CSV export of Patient hides DOB and the office, leaves other columns such as Notes
            // visible, and joins the second address line only when it is not NULL. The title is
            // stamped with a date and time in dd/dd/dddd dd:dd form.
            Assert.Equal(CanExecuteEnum.Continue, new CSVCleanUpRules().CanExecute(ref find));

            Assert.False(find.Fields["DOB"].get_OptionSet(FieldOptions.Visible));
            Assert.False(find.Fields["Office.Office"].get_OptionSet(FieldOptions.Visible));
            Assert.True(find.Fields["Notes"].get_OptionSet(FieldOptions.Visible));
            Assert.Equal("Patient.AddressLine1 + ISNULL(', ' + Patient.AddressLine2, '')", find.Fields["AddressLine1"].DBColumnName);
            Assert.Matches(@"^List of Patients \(SENSITIVE MEDICAL INFORMATION\) \d\d/\d\d/\d{4} \d\d:\d\d$", find.ResultTitle);
        }

        [Fact]
        public void CsvChangesOnlyPatientExports()
        {
            Waf.Request("_act=Search");
            var search = Waf.Find(Waf.Db(), "administrator", "Patient", "DOB");
            // A normal Search of Patient goes through the CSV rules but must be left alone because
            // the action is not a CSV export.
            new CSVCleanUpRules().CanExecute(ref search);
            Waf.Request("_act=csvsearch");
            var pools = Waf.Find(Waf.Db(), "administrator", "InterpreterPool", "DOB");
            // The csvsearch action is set here, but this find goes through
            // InterpreterPoolSearchRules instead, and its DOB column must stay visible.
            new InterpreterPoolSearchRules().CanExecute(ref pools);

            Assert.True(search.Fields["DOB"].get_OptionSet(FieldOptions.Visible) && pools.Fields["DOB"].get_OptionSet(FieldOptions.Visible));
            // The ?? makes this pass only when both titles are still null.
            Assert.Null(search.ResultTitle ?? pools.ResultTitle);
        }

        [Fact]
        public void SearchesMaskPatientsByTheCallersAddress()
        {
            Waf.Request("", "10.1.2.3");
            var find = Waf.Find(Waf.Db(), "Provider", "Study", "IsAllowPtInfoForIp", "ChartOrPatientID");

            // Patients outside the caller's offices are not filtered out. The where clause stays
            // null, and the columns mask them instead: the flag becomes 0 and the chart ID is
            // replaced by "UID: " plus the patient key.
            Assert.Equal(CanExecuteEnum.Continue, new AppointmentSearchRules().CanExecute(ref find));

            Assert.Null(find.AdditionalWhereClause);
            Assert.Equal("IIF(" + Allowed + ", 1, 0)", find.Fields["IsAllowPtInfoForIp"].DBColumnName);
            Assert.Equal("IIF(" + Allowed + ",Patient.ChartID,'UID: '+CAST(Patient.Patient AS varchar))", find.Fields["ChartOrPatientID"].DBColumnName);
        }

        [Fact]
        public void ProvidersLogInOnlyFromTheirOfficesAddresses()
        {
            // The login check is scripted to answer 0, meaning not allowed.
            var cs = Waf.Db("> ufn_IsAllowLoginForIp", "| Allowed:int", "| 0");
            Waf.Request("", "::ffff:10.1.2.3");

            Assert.False(new OfficeIPAddressVerifier("7", "Provider", cs).IsLoginAllowed());
            // The Specialist is allowed even though the script answers 0. Single() in the next
            // assertion shows only the Provider's check reached the database.
            Assert.True(new OfficeIPAddressVerifier("8", "Specialist", cs).IsLoginAllowed());
            Assert.Equal("SELECT dbo.ufn_IsAllowLoginForIp ('7',167838211)", Waf.Sent(cs).Single());
        }

        [Fact]
        public void RestrictedStudiesAndResultsHideTheirPatient()
        {
            // Three scripted replies in call order: no general patient access for this address,
            // patient 501 belongs to office 12, and no access to office 12.
            var cs = Waf.Db("> ufn_IsAllowAnyPtInfoForIp", "| A:int", "| 0", "> FROM Patient WHERE Patient", "| Office:int", "| 12",
                "> ufn_IsAllowPtInfoForIp", "| A:int", "| 0");
            Waf.Request("", "10.1.2.3");
            var find = Waf.Find(cs, "Specialist", "Study", "Study.DateOfService");
            // The study search keeps DateOfService in its columns but marks it nodb.
            StudyDataRestriction.RestrictStudyFindByIPAddress(ref find);
            var record = Waf.Record(cs, "Specialist", "Study.Patient=501", "Outcome", "Review1");
            foreach (var action in new[] { "Save", "ListStudies", "Delete" })
            {
                record.Actions.Add(action);
            }
            record.LinkedRecords.Add(new dbRecord { FormName = "AttachedFileTable" });
            // Three statements go out in order. First the general check, with the role lowercased.
            // Then the patient's office lookup. Then the office-level check, which takes office 12
            // from the second reply.
            ResultDataRestrictions.RestrictResultRecordByIPAddress(ref record);

            Assert.True(find.Fields["Study.DateOfService"].get_OptionSet(FieldOptions.nodb));
            Assert.Equal(new[] { "SELECT dbo.ufn_IsAllowAnyPtInfoForIp('7','specialist',167838211)", "SELECT Office FROM Patient WHERE Patient = '501'",
                "SELECT dbo.ufn_IsAllowPtInfoForIp('12',167838211,'specialist')" }, Waf.Sent(cs));
            Assert.Equal(M("TITLE_PATIENT_IP_RESTRICTED", "501"), record.Title);
            // Review1 is grayed when locked but Outcome is not, so the reviewer can still record
            // an outcome on a restricted result.
            Assert.False(record.Fields["Outcome"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
            Assert.True(record.Fields["Review1"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
            // Delete is removed and Save and ListStudies are kept in their original order. The
            // attached-files link is dropped entirely.
            Assert.Equal(new[] { "Save", "ListStudies" }, record.Actions.Select(a => a.Name));
            Assert.Empty(record.LinkedRecords);
        }

        [Fact]
        public void RestrictedPatientLabelsShowTheUid()
        {
            // The device lookup answers office 12. Patient 9 answers a NULL office, and that case
            // must not trigger a permission check.
            var cs = Waf.Db("> FROM PatientInitDevice", "| Office:int", "| 12", "> FROM Patient WHERE Patient = '9'", "| Office:int", "| NULL",
                "> ufn_IsAllowPtInfoForIp", "| A:int", "| 0");
            Waf.Request("", "10.1.2.3");
            var device = Waf.Record(cs, "Provider", "Patient");
            device.FormName = "PatientInitDeviceDetails";
            device.PrimaryKeyValue = "77";
            var visit = Waf.Record(cs, "Provider", "Patient");
            visit.ForeignKeyValue = "9";

            // With a PatientInitDevice form the patient is reached through the device key 77,
            // using a nested select. Other forms use the record's foreign key.
            PatientDataRestriction.RestrictPatientFKLabelByIPAddress(ref device);
            PatientDataRestriction.RestrictPatientFKLabelByIPAddress(ref visit);

            Assert.Equal("'UID: '+CAST(Patient.Patient AS varchar)", device.Fields["Patient"].FK_PrimaryValueColName);
            // A NULL office leaves the label unmasked. The expected list also has no permission
            // check after the patient 9 lookup, which is why only three statements appear.
            Assert.Null(visit.Fields["Patient"].FK_PrimaryValueColName);
            Assert.Equal(new[] { "SELECT Office FROM Patient WHERE Patient = (SELECT Patient From PatientInitDevice WHERE PatientInitDevice = '77')",
                "SELECT dbo.ufn_IsAllowPtInfoForIp('12',167838211,'provider')", "SELECT Office FROM Patient WHERE Patient = '9'" }, Waf.Sent(cs));
        }

        [Fact]
        public void OfficeIpRangeIsOrderedAndStoredLong()
        {
            var rules = Waf.Rule<BusinessRulesBase>("OfficeIPMaskDetailsRules");
            var record = Waf.Record(null, "administrator", "IPRangeDisplay", "IPRangeToDisplay", "IPRange", "IPRangeTo");
            record.Fields["IPRangeDisplay"].Value = "10.0.0.20";
            record.Fields["IPRangeToDisplay"].Value = "10.0.0.10";

            Assert.False(rules.IsValid(ref record, true));
            Assert.Equal("IP Range To cannot be smaller than IP Range From.", record.Fields["IPRangeToDisplay"].ErrorText);

            record.Fields["IPRangeToDisplay"].Value = "10.0.1.0";
            Assert.True(rules.IsValid(ref record, true));
            Assert.Equal("167772180", record.Fields["IPRange"].Value);
            Assert.Equal("167772416", record.Fields["IPRangeTo"].Value);
            Assert.Equal("", record.Fields["IPRangeDisplay"].Value + record.Fields["IPRangeToDisplay"].Value);
        }

        [Fact]
        public void OfficeIpRangeEmptiedToIsClearedAndFailedFieldsStayInvalid()
        {
            var rules = Waf.Rule<BusinessRulesBase>("OfficeIPMaskDetailsRules");
            var record = Waf.Record(null, "administrator", "IPRangeDisplay=1.1.1.1", "IPRangeToDisplay=1.1.1.9", "IPRange=16843009", "IPRangeTo=16843017");
            record.Fields["IPRangeToDisplay"].Value = "";

            // With false as the second argument the check fails and the stored To number is kept.
            // With true it passes, keeps From and empties the stored To.
            Assert.False(rules.IsValid(ref record, false));
            Assert.Equal("16843017", record.Fields["IPRangeTo"].Value);
            Assert.True(rules.IsValid(ref record, true));
            Assert.Equal("16843009", record.Fields["IPRange"].Value);
            Assert.Equal("", record.Fields["IPRangeTo"].Value);
        }

        [Fact]
        public void SpecialistsSeeTheirOfficesAndNoQueueWithoutPools()
        {
            // The pool-membership count is scripted to 0, so this specialist belongs to no
            // interpreter pool.
            var cs = Waf.Db("> FROM InterpreterPoolLogin", "| Count:int", "| 0");
            Waf.Request("");
            var find = Waf.Find(cs, "Specialist", "Study", "Office");
            find.TabActions.Add("Queue");
            find.AdditionalWhereClause = "Study.Active = 1";
            var rules = new AppointmentSearchRules();

            Assert.Equal(CanDisplaySearchEnum.CanDisplaySearch, rules.CanDisplaySearch(ref find));
            // The Queue tab is disabled because the count is 0.
            Assert.Equal(CanExecuteEnum.Continue, rules.CanExecute(ref find));

            Assert.Equal(ActionOptions.Disabled, find.TabActions["Queue"].Options);
            Assert.Equal("SELECT COUNT(1) FROM InterpreterPoolLogin WHERE Login = 7", Flat(Waf.Sent(cs).Single()));
            const string offices = "Office.Office IN ( SELECT Reviewer.Table_Key FROM Reviewer WHERE Reviewer.Table_Name='Office' AND Reviewer.Review = 7 UNION SELECT Office "
                + "FROM OfficeInterpreterPool JOIN InterpreterPoolLogin ON InterpreterPoolLogin.InterpreterPool = OfficeInterpreterPool.InterpreterPool WHERE InterpreterPoolLogin.Login = 7)";
            Assert.Equal(offices, Flat(find.Fields["Office"].FK_AdditionalWhereClause));
            // The office limit combines offices the login reviews with offices of its pools. It is
            // applied both to the Office chooser and to the search itself. The search's earlier
            // "Study.Active = 1" clause is not kept alongside it.
            Assert.Equal(offices, Flat(find.AdditionalWhereClause));
        }

        [Fact]
        public void QueueStaysForPoolMembersAndOthersAreNotLimited()
        {
            // Count 2 means the specialist belongs to pools, so the Queue tab stays enabled. The
            // role is written in lowercase here.
            var cs = Waf.Db("> FROM InterpreterPoolLogin", "| Count:int", "| 2");
            Waf.Request("");
            var specialist = Waf.Find(cs, "specialist", "Study", "Office");
            specialist.TabActions.Add("Queue");
            var admin = Waf.Find(cs, "Administrator", "Study", "Office");
            admin.TabActions.Add("Queue");
            var rules = new AppointmentSearchRules();
            rules.CanDisplaySearch(ref specialist);
            rules.CanDisplaySearch(ref admin);
            rules.CanExecute(ref admin);

            // OR-ing both option sets gives zero only when neither Queue tab has any option set.
            Assert.Equal((ActionOptions)0, specialist.TabActions["Queue"].Options | admin.TabActions["Queue"].Options);
            // Only the specialist's membership count is sent. The administrator triggers no query
            // and gets neither the office limit nor the search limit.
            Assert.Single(Waf.Sent(cs));
            Assert.Null(admin.Fields["Office"].FK_AdditionalWhereClause ?? admin.AdditionalWhereClause);
        }

        [Fact]
        public void AppointmentCommentsAreShownAndAddedOnSave()
        {
            // Two comment rows come back, followed by an access check that answers 1, so the
            // appointment is not restricted.
            var cs = Waf.Db("> FROM AppointmentComment AC", "| CreateDate:datetime | OrderedName | Comment", "| 2026-03-01 09:30:00 | Lee, Ann | Called patient",
                "| 2026-03-02 08:00:00 | Roe, Jim | Booked", "> ufn_IsAllowPtInfoForIp", "| A:int", "| 1");
            var record = Waf.Record(cs, "Administrator", "Patient", "Office=12", "Comments=old", "AddComment=It's booked", "LastModifiedDate=2026-03-02 10:00:00");
            record.PrimaryKeyValue = "55";
            record.Fields["Patient"].FK_ChoiceURL = "wafForm.aspx?_sea=PatientChooser&_office=";
            var rules = Waf.Rule<BusinessRulesBase>("AppointmentDetailsRules");

            Assert.Equal(CanDisplayEnum.Yes, rules.CanDisplay(ref record));
            Assert.Equal("wafForm.aspx?_sea=PatientChooser&_office=12", record.Fields["Patient"].FK_ChoiceURL);
            // The office value 12 is appended to the patient chooser URL. Each comment becomes
            // "MM/dd/yyyy HH:mm Name", a line break, the text, and a blank line, in row order. The
            // title stays null because access was allowed.
            Assert.Equal("03/01/2026 09:30 Lee, Ann\r\nCalled patient\r\n\r\n03/02/2026 08:00 Roe, Jim\r\nBooked\r\n\r\n", record.Fields["Comments"].Value);
            Assert.Null(record.Title);

            rules.WriteComplete(ref record, false, true);
            // The new comment is inserted for appointment 55 with its apostrophe doubled.
            // LastModifiedDate is used for both the create and modified dates, and the caller as
            // both users. AddComment is cleared afterwards.
            Assert.Equal("INSERT INTO [dbo].[AppointmentComment] ([Appointment],[Comment],[CreatedBy],[CreateDate],[LastModifiedBy],[LastModifiedDate]) VALUES "
                + "(55 , 'It''s booked' , 7 , '2026-03-02 10:00:00' , 7 , '2026-03-02 10:00:00' )", Flat(Waf.Sent(cs).Last()));
            Assert.Equal("", record.Fields["AddComment"].Value);
            rules.WriteComplete(ref record, false, true);
            // The second save finds AddComment empty and sends nothing. The total stays at three:
            // the comment query, the access check and one insert.
            Assert.Equal(3, Waf.Sent(cs).Length);
        }

        [Fact]
        public void RestrictedAppointmentShowsTheUidAndGraysTheStudyFiles()
        {
            var cs = Waf.Db("> ufn_IsAllowPtInfoForIp", "| A:int", "| 0");
            Waf.Request("", "10.1.2.3");
            var record = Waf.Record(cs, "Provider", "Patient", "Office=12", "ChartOrPatientID", "DateOfService", "Physician");
            record.Title = "Appointment";

            Waf.Rule<BusinessRulesBase>("AppointmentDetailsRules").CanDisplay(ref record);

            // The office check uses office 12 from the record, the caller's address number and the
            // lowercased role.
            Assert.Equal("SELECT dbo.ufn_IsAllowPtInfoForIp('12',167838211,'provider')", Waf.Sent(cs).Single());
            Assert.Equal("Appointment (IP-restricted)", record.Title);
            Assert.Equal("'UID: '+CAST(Patient.Patient AS varchar)", record.Fields["ChartOrPatientID"].DBColumnName);
            // Only DateOfService and Patient are grayed. The masked ID column and Physician stay
            // as they were.
            Assert.True(record.Fields["DateOfService"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
            Assert.True(record.Fields["Patient"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
            Assert.False(record.Fields["ChartOrPatientID"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
            Assert.False(record.Fields["Physician"].get_OptionSet(FieldOptions.show_graywhenrecordlocked));
        }

        [Fact]
        public void AppointmentTypeNamesAreUnique()
        {
            var cs = Waf.Db("> FROM AppointmentType", "| Count:int", "| 1", "> FROM AppointmentType", "| Count:int", "| 0");
            var record = Waf.Record(cs, "administrator", "Name=Follow-up");
            var rules = new AppointmentTypeDetailsRules();

            // A record with no primary key counts every row with the same name. The scripted count
            // 1 makes it a duplicate, and the error lands on the record, not the field.
            Assert.False(rules.IsValid(ref record, true));
            Assert.Equal("This value is already in use.", record.ErrorText);
            record.PrimaryKeyValue = "3";
            // Once the record has key 3, the count excludes its own row, so saving an unchanged
            // name passes.
            Assert.True(rules.IsValid(ref record, true));
            Assert.Equal(new[] { "SELECT COUNT(1) FROM AppointmentType WHERE Name = 'Follow-up'",
                "SELECT COUNT(1) FROM AppointmentType WHERE Name = 'Follow-up' AND AppointmentType <> '3'" }, Waf.Sent(cs));
        }

        [Fact]
        public void RowLinksForAdministratorsOnlyAndPopupsKeepTheirToken()
        {
            var admin = Waf.Record(null, "Administrator");
            var specialist = Waf.Record(null, "specialist");
            admin.TableNavigateColName = specialist.TableNavigateColName = "Patient";
            new AdminOnlyNavigationFromTableRules().CanDisplay(ref admin);
            new AdminOnlyNavigationFromTableRules().CanDisplay(ref specialist);
            var find = new dbFind();

            Assert.Equal(CanDisplaySearchEnum.CanDisplaySearch, new DisplayOnlyPopupSearchRules().CanDisplaySearch(ref find));
            // The popup search must keep the previous anti-forgery token instead of issuing a new
            // one.
            Assert.True(find.KeepPreviousXsrf);
            // Table row navigation is kept only for the Administrator role. For other roles the
            // navigation column is cleared to null.
            Assert.Equal("Patient", admin.TableNavigateColName);
            Assert.Null(specialist.TableNavigateColName);
        }

        [Fact]
        public void ExportRequestLocksOnceItHasAStatusAndChecksItsDates()
        {
            var rules = Waf.Rule<BusinessRulesBase>("ExportRequestDetailsRules");
            string[] locked = { "Office", "FTPServer", "FTPUser", "FTPPass", "FTPPath", "DateFrom", "DateTo" };
            var fresh = Waf.Record(null, "administrator", locked.Concat(new[] { "Status" }).ToArray());
            var sent = Waf.Record(null, "administrator", "Status=Sent", "Office", "FTPServer", "FTPUser", "FTPPass", "FTPPath", "DateFrom=03/10/2026", "DateTo=03/01/2026");
            fresh.Actions.Add("Save");
            sent.Actions.Add("Save");

            rules.CanDisplay(ref fresh);
            rules.CanDisplay(ref sent);

            // A record with no status is given "New" and its fields stay editable. Once a status
            // such as Sent exists, the transfer fields become read-only and Save is hidden.
            Assert.Equal("New", fresh.Fields["Status"].Value);
            Assert.True(locked.All(f => !fresh.Fields[f].get_OptionSet(FieldOptions.ReadOnly) && sent.Fields[f].get_OptionSet(FieldOptions.ReadOnly)));
            Assert.Equal(ActionOptions.Hidden, sent.Actions["Save"].Options);
            Assert.Equal((ActionOptions)0, fresh.Actions["Save"].Options);
            Assert.True(rules.IsValid(ref fresh, true));
            Assert.False(rules.IsValid(ref sent, true));
            // DateTo 03/01/2026 is before DateFrom 03/10/2026, so it fails. Equal dates pass
            // because only an earlier To is rejected.
            Assert.Equal("Date To must not be earlier than Date From", sent.Fields["DateTo"].ErrorText);
            sent.Fields["DateTo"].Value = "03/10/2026";
            Assert.True(rules.IsValid(ref sent, true));
            // The same valid dates fail when the second argument is false.
            Assert.False(rules.IsValid(ref sent, false));
        }

        [Fact]
        public void PoolManagersViewTheirPoolAndOnlyAdministratorsCreate()
        {
            var rules = new InterpreterPoolDetailsRules();
            var record = Waf.Record(null, "Specialist", "IsManagerOrAdmin", "PoolName", "Active", "Measure1StatusFrom", "Measure1StatusTo",
                "Measure2StatusFrom", "Measure2StatusTo=2", "InterpMaxStudies=-1");
            record.PrimaryKeyValue = "4";
            var logins = record.LinkedRecords.Add(new dbRecord { FormName = "LoginsForPoolTable" });
            foreach (var field in new[] { "Assigned", "Time1", "Time2" })
            {
                logins.Fields.Add(field);
            }

            rules.CanRead(ref record);
            // CanRead makes the manager flag a count of this login's manager rows for pool 4. The
            // linked login table's columns are built with the same pool key.
            Assert.Equal("( SELECT COUNT(1) FROM InterpreterPoolLogin WHERE InterpreterPoolLogin.InterpreterPool = 4 AND InterpreterPoolLogin.Login = 7 AND InterpreterPoolLogin.IsPoolManager = 1)",
                Flat(record.Fields["IsManagerOrAdmin"].DBColumnName));
            Assert.Equal("(SELECT COUNT(1) FROM Result WHERE InterpreterPool = 4 AND Review = InterpreterPoolLogin.Login AND Locked = 0)", Flat(logins.Fields["Assigned"].DBColumnName));
            // Each measure column reports 'None' unless both of its status bounds are set.
            // Otherwise it calls the stats function with pool 4 and 30.
            Assert.Equal("CASE WHEN Measure2StatusFrom IS NULL OR Measure2StatusTo IS NULL THEN 'None' ELSE dbo.ufn_InterpoolStats(4, InterpreterPoolLogin.Login, 30, Measure2StatusFrom, Measure2StatusTo)END",
                Flat(logins.Fields["Time2"].DBColumnName));
            Assert.Equal(CanCreateEnum.No, rules.CanCreate(ref record));

            // A non-administrator sees the pool only when the manager flag read back as "1", and
            // then cannot edit its name or Active flag.
            Assert.Equal(CanDisplayEnum.No, rules.CanDisplay(ref record));
            record.Fields["IsManagerOrAdmin"].Value = "1";
            Assert.Equal(CanDisplayEnum.Yes, rules.CanDisplay(ref record));
            Assert.True(record.Fields["PoolName"].get_OptionSet(FieldOptions.ReadOnly) && record.Fields["Active"].get_OptionSet(FieldOptions.ReadOnly));
            // Measure status choosers list statuses 2 and 3 plus statuses owned by pool 4. This
            // differs from the From choosers, which an administrator's new pool limits to 1 and 3.
            Assert.Equal("ResultStatus.ResultStatus IN (2,3) OR ResultStatus.InterpreterPool = 4", record.Fields["Measure1StatusTo"].FK_AdditionalWhereClause);

            Assert.False(rules.IsValid(ref record, true));
            // InterpMaxStudies of -1 is rejected. Measure 2 has only a To bound, so the From field
            // gets the none-or-both error. Measure 1 has neither bound and passes.
            Assert.Equal(M("ERR_INTERP_MAX_STUDIES"), record.Fields["InterpMaxStudies"].ErrorText);
            Assert.Equal(M("ERR_INTERP_NONE_OR_BOTH_MEASURES"), record.Fields["Measure2StatusFrom"].ErrorText);
            Assert.Null(record.Fields["Measure1StatusFrom"].ErrorText);
        }

        [Fact]
        public void AdministratorsSeeEveryPoolAndNewPoolsOfferGenericStatuses()
        {
            var rules = new InterpreterPoolDetailsRules();
            var record = Waf.Record(null, "Administrator", "IsManagerOrAdmin", "PoolName", "Measure1StatusFrom", "Measure1StatusTo", "Measure2StatusFrom", "Measure2StatusTo");
            var find = Waf.Find(null, "Administrator", "InterpreterPool");
            var manager = Waf.Find(null, "Specialist", "InterpreterPool");
            find.Actions.Add("New");
            manager.Actions.Add("New");
            new InterpreterPoolSearchRules().CanDisplaySearch(ref find);
            new InterpreterPoolSearchRules().CanDisplaySearch(ref manager);
            new InterpreterPoolSearchRules().CanExecute(ref find);
            new InterpreterPoolSearchRules().CanExecute(ref manager);

            // An administrator may create pools and sees the pool without any manager flag.
            Assert.Equal(CanCreateEnum.Yes, rules.CanCreate(ref record));
            Assert.Equal(CanDisplayEnum.Yes, rules.CanDisplay(ref record));
            Assert.Equal("ResultStatus.ResultStatus IN (1,3)", record.Fields["Measure2StatusFrom"].FK_AdditionalWhereClause);
            Assert.False(record.Fields["PoolName"].get_OptionSet(FieldOptions.ReadOnly));
            Assert.True(find.Actions.Contains("New"));
            // The New action is kept only for administrators. The specialist's search is limited
            // to pools where that login is a manager, while the administrator's stays unlimited.
            Assert.False(manager.Actions.Contains("New"));
            Assert.Null(find.AdditionalWhereClause);
            Assert.Equal("InterpreterPool.InterpreterPool IN (SELECT InterpreterPool FROM InterpreterPoolLogin WHERE Login = 7 AND IsPoolManager = 1)", Flat(manager.AdditionalWhereClause));
        }
    }
}
