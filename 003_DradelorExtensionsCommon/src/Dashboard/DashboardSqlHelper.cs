/*
 * Builds the T-SQL text of a batch that declares a table variable of patient ids and fills it with
 * the patients that match one dashboard widget filter, limited to the user's organization, an
 * office selection, an optional provider and a date period. The public entry point sends each
 * filter value to one of four builders, which return four SQL fragments through out parameters:
 * preliminary DECLAREs, extra joins, an extra WHERE condition and a trailing GROUP BY/HAVING.
 * These fragments are spliced into one INSERT ... SELECT DISTINCT template. Shared helpers supply
 * the office condition, the period condition and a join that picks each patient's latest study
 * with results. All values are formatted into the text, so the returned string is a complete
 * batch.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dradelor.Extensions.Common.Dashboard
{
    public static class DashboardSqlHelper
    {
        /// <summary>
        /// Name of the table variable that the generated batch declares. SQL that reads the
        /// filtered ids must use this name and must run in the same batch, because a table variable
        /// exists only inside its batch.
        /// </summary>
        public const string FilteredPatientsTempTableName = "@FilteredPatients";

        /// <summary>
        /// Alias of the Patient table in the outer SELECT. Many fragments below write "_patients"
        /// literally, so this alias and those strings must change together.
        /// </summary>
        private const string PatientTableAlias = "_patients";
        /// <summary>
        /// Matches the alias that GetLastStudyJoinSql writes literally and that the join fragments
        /// reference as _lastStudy.Study.
        /// </summary>
        private const string LastStudyAlias = "_lastStudy";

        private static readonly Dictionary<string, int> ApneaThresholdLevels =
            new Dictionary<string, int>
            {
                {"Mild", 5},
                {"Moderate", 15},
                {"Severe", 30}
            };

        #region temp table

        /// <summary>
        /// Returns the full declaration batch for one widget filter. It throws
        /// ArgumentOutOfRangeException for any filter value not listed here, and
        /// ArgumentNullException when currentUser is null. customFilter is read only by the
        /// specific sleep apnea criteria filters. officeId is used for office scoping and, in the
        /// severity filters, also to read that office's thresholds.
        /// </summary>
        public static string GetFilteredPatientsTempTableDeclaration(
            PatientWidgetFilterEnum filter, DashboardUser currentUser, int? officeId, int? providerId,
            PeriodEnum period, string customFilter)
        {
            // The fragments start as null, so filters that add nothing leave the template
            // placeholders empty; string.Format renders null arguments as empty text.
            string preliminaryStatements = null;
            string joinStatement = null;
            string whereStatement = null;
            string groupByStatement = null;

            switch (filter)
            {
                // These two values add no conditions, so the result is every patient that passes
                // the organization, office, provider and period filters.
                case PatientWidgetFilterEnum.All:
                case PatientWidgetFilterEnum.PatientsCarePathway_PatientsCheckedIn:
                    break;
                case PatientWidgetFilterEnum.Compliance_LessThanFourHours:
                case PatientWidgetFilterEnum.Compliance_AverageAHILessThanHalf:
                case PatientWidgetFilterEnum.Compliance_AverageAHIGreaterThanHalf:
                case PatientWidgetFilterEnum.Compliance_AverageAHILessThanTen:
                    ApplyComplianceStatements(filter, out preliminaryStatements, out joinStatement, out whereStatement, out groupByStatement);
                    break;
                case PatientWidgetFilterEnum.SeverityPrevalence_No:
                case PatientWidgetFilterEnum.SeverityPrevalence_Mild:
                case PatientWidgetFilterEnum.SeverityPrevalence_Moderate:
                case PatientWidgetFilterEnum.SeverityPrevalence_Severe:
                    ApplySeverityPrevalenceStatements(officeId, filter, out preliminaryStatements, out joinStatement, out whereStatement, out groupByStatement);
                    break;
                case PatientWidgetFilterEnum.SpecificSleepApneaCriteria_ReportNotReady:
                case PatientWidgetFilterEnum.SpecificSleepApneaCriteria_Less:
                case PatientWidgetFilterEnum.SpecificSleepApneaCriteria_GreaterOrEqual:
                    ApplySpecificSleepApneaCriteriaStatements(filter, customFilter, out preliminaryStatements, out joinStatement, out whereStatement, out groupByStatement);
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_InitWithWp:
                case PatientWidgetFilterEnum.PatientsCarePathway_NotInitWithWp:
                case PatientWidgetFilterEnum.PatientsCarePathway_TestedWithWp:
                case PatientWidgetFilterEnum.PatientsCarePathway_NotTestedWithWp:
                case PatientWidgetFilterEnum.PatientsCarePathway_WPStudyFailed:
                case PatientWidgetFilterEnum.PatientsCarePathway_FoundToHaveSdb:
                case PatientWidgetFilterEnum.PatientsCarePathway_NegativeApnea:
                case PatientWidgetFilterEnum.PatientsCarePathway_ReportNotReady:
                case PatientWidgetFilterEnum.PatientsCarePathway_FinishedThreeMonthProgram:
                case PatientWidgetFilterEnum.PatientsCarePathway_TxNotSetup:
                case PatientWidgetFilterEnum.PatientsCarePathway_CpapCompliance:
                case PatientWidgetFilterEnum.PatientsCarePathway_ComplianceInactive:
                case PatientWidgetFilterEnum.PatientsCarePathway_Under30Days:
                case PatientWidgetFilterEnum.PatientsCarePathway_NotComplying:
                case PatientWidgetFilterEnum.PatientsCarePathway_ResidualAhiLessThanTen:
                case PatientWidgetFilterEnum.PatientsCarePathway_ResidualAhiGreaterThanTen:
                    ApplyPatientsCarePathwayStatements(filter, out preliminaryStatements, out joinStatement, out whereStatement, out groupByStatement);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("filter", filter, null);
            }

            // The common filters are applied here for every widget filter, so the fragments only
            // ever narrow that base set further.
            return GetPatientsFilteredByOfficeAndPeriodTempTableDeclaration(
                currentUser, officeId, providerId, period,
                preliminaryStatements, joinStatement, whereStatement, groupByStatement);
        }

        /// <summary>
        /// Placeholder map: {0} is the preliminary statements plus a blank line, {1}/{2} the table
        /// name, {3}/{4}/{6} the patient alias, {5} the joins, {7} the organization id, {8} the
        /// office condition, {9} the provider condition, {10} the period condition, {11} the extra
        /// WHERE wrapped in "AND (...)", and {12} the GROUP BY/HAVING.
        /// </summary>
        private static string GetPatientsFilteredByOfficeAndPeriodTempTableDeclaration(
            DashboardUser currentUser, int? officeId, int? providerId, PeriodEnum period,
            string preliminaryStatements, string joinStatement, string whereStatement, string groupByStatement)
        {
            // OrganizationId and the office and period helpers all read currentUser, so it is
            // checked first to fail with a named argument rather than a null dereference.
            if (currentUser == null)
                throw new ArgumentNullException("currentUser");

            // DISTINCT is needed because joined tables such as PatientCompliance, Study or Result
            // can produce many rows per patient. Example: with no fragments, provider 7 and
            // AllTime, the WHERE reads "_patients.Organization=<org> AND <office condition> AND
            // _patients.Provider = 7 AND 1=1". The extra condition is wrapped in parentheses so
            // that fragments containing OR stay inside the AND chain.
            var sql = string.Format(@"{0}DECLARE {1} TABLE(Patient int);
INSERT INTO {2}
    SELECT DISTINCT {3}.Patient
    FROM Patient {4}
    {5}
    WHERE 
        {6}.Organization={7}
        AND {8}
        {9}
        AND {10}
        {11}
    {12};",
                !string.IsNullOrEmpty(preliminaryStatements) ? preliminaryStatements + "\n\n" : null,
                FilteredPatientsTempTableName, FilteredPatientsTempTableName,
                PatientTableAlias, PatientTableAlias,
                joinStatement,
                PatientTableAlias,
                currentUser.OrganizationId,
                GetOfficeFilterSql(currentUser, "_patients.Office", officeId),
                providerId > 0 ? string.Format("AND {0}.Provider = {1}", PatientTableAlias, providerId) : string.Empty,
                GetPeriodFilterSql(currentUser, PatientTableAlias, period),
                !string.IsNullOrEmpty(whereStatement) ? "AND (" + whereStatement + ")" : null,
                groupByStatement);

            return sql;
        }

        /// <summary>
        /// Joins every PatientCompliance row dated on or after a cutoff, groups the rows per
        /// patient and filters with HAVING on the averages of UsageMinutes and AHI. 240 minutes is
        /// four hours. Patients with no compliance rows in the window drop out of all four
        /// compliance filters.
        /// </summary>
        private static void ApplyComplianceStatements(PatientWidgetFilterEnum filter,
            out string preliminaryStatements, out string joinStatement, out string whereStatement, out string groupByStatement)
        {
            // @ComplianceFrom is today's midnight minus the ComplianceWidgetDays setting.
            // DATEDIFF(day, 0, GETDATE()) counts whole days since the base date, and DATEADD adds
            // that count to -N read as a datetime, which is N days before the base date. With a
            // setting of 30, the result is midnight 30 days ago. If the setting row is missing,
            // the variable is NULL and "Date >= NULL" matches no rows.
            preliminaryStatements =
                @"DECLARE @ComplianceFrom DATE = (SELECT DATEADD(day, DATEDIFF(day, 0, GETDATE()), -CAST(ItemValue AS INT)) FROM SystemValue WHERE ItemName = 'ComplianceWidgetDays');";

            joinStatement = @"INNER JOIN PatientCompliance ON _patients.Patient = PatientCompliance.Patient";
            whereStatement = @"PatientCompliance.Date >= @ComplianceFrom";

            #region AHI

            // Correlated subquery that returns half the AHI of the patient's newest result, the
            // one with the highest Result id. The two half filters compare the compliance average
            // with this value. A patient with no result gets NULL, which fails both comparisons,
            // so that patient lands in neither half filter.
            string getLastAhiSql =
                @"(SELECT TOP(1) ResultValues.AHI / 2 
FROM ResultValues
INNER JOIN Result ON ResultValues.Result = Result.Result
INNER JOIN Study ON Study.Study = Result.Study 
INNER JOIN Patient ON Patient.Patient = Study.Patient
WHERE Patient.Patient = _patients.Patient
ORDER BY Result.Result DESC)";

            #endregion

            // Example: average usage 250 minutes, average AHI 12 and a last result AHI of 30 give
            // a half of 15. Since 12 < 15, the patient falls in LessThanHalf. With an average
            // usage of 200, the patient falls only in LessThanFourHours.
            switch (filter)
            {
                case PatientWidgetFilterEnum.Compliance_LessThanFourHours:
                    groupByStatement = @"GROUP BY _patients.Patient HAVING AVG(UsageMinutes) < 240";
                    break;
                case PatientWidgetFilterEnum.Compliance_AverageAHILessThanHalf:
                    groupByStatement = @"GROUP BY _patients.Patient HAVING AVG(UsageMinutes) >= 240 AND AVG(AHI) >= 10 AND AVG(AHI) < " + getLastAhiSql;
                    break;
                case PatientWidgetFilterEnum.Compliance_AverageAHIGreaterThanHalf:
                    groupByStatement = @"GROUP BY _patients.Patient HAVING AVG(UsageMinutes) >= 240 AND AVG(AHI) >= 10 AND AVG(AHI) >= " + getLastAhiSql;
                    break;
                case PatientWidgetFilterEnum.Compliance_AverageAHILessThanTen:
                    // Only adherent patients (average of at least 240 minutes) reach the three AHI
                    // filters, and the "< 10" and ">= 10" tests keep LessThanTen apart from the
                    // two half filters.
                    groupByStatement = @"GROUP BY _patients.Patient HAVING AVG(UsageMinutes) >= 240 AND AVG(AHI) < 10";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("filter", filter, null);
            }
        }

        /// <summary>
        /// Declares the three threshold variables, joins the result values of each patient's latest
        /// study, and keeps patients whose AHI falls in the band chosen by filter. groupByStatement
        /// is an empty string, so no HAVING applies.
        /// </summary>
        private static void ApplySeverityPrevalenceStatements(
            int? officeId, PatientWidgetFilterEnum filter,
            out string preliminaryStatements, out string joinStatement, out string whereStatement, out string groupByStatement)
        {
            // The thresholds are read for the officeId argument, not for each patient's own
            // office. With no office selected, the office columns are skipped and everyone is
            // compared against the system or built-in values.
            preliminaryStatements = GetOfficeApneaThresholdsSql(officeId);

            // The latest-study join uses inner joins, so patients with no study that has result
            // values drop out of every severity band. When that study has several results, the
            // outer DISTINCT collapses the repeated rows.
            joinStatement =
                @"
JOIN Patient p2 ON p2.Patient = _patients.Patient
LEFT JOIN Office o ON o.Office = p2.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

            groupByStatement = "";

            // The bands are half-open. With the built-in 5/15/30, an AHI of 4 gives No, 14 gives
            // Mild, 15 gives Moderate and 30 gives Severe.
            switch (filter)
            {
                case PatientWidgetFilterEnum.SeverityPrevalence_No:
                    whereStatement = @"rv.AHI < @MildApneaThreshold";
                    break;
                case PatientWidgetFilterEnum.SeverityPrevalence_Mild:
                    whereStatement = @"rv.AHI >= @MildApneaThreshold AND rv.AHI < @ModerateApneaThreshold";
                    break;
                case PatientWidgetFilterEnum.SeverityPrevalence_Moderate:
                    whereStatement = @"rv.AHI >= @ModerateApneaThreshold AND rv.AHI < @SevereApneaThreshold";
                    break;
                case PatientWidgetFilterEnum.SeverityPrevalence_Severe:
                    whereStatement = @"rv.AHI >= @SevereApneaThreshold";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("filter", filter, null);
            }
        }

        private static string GetOfficeApneaThresholdsSql(int? officeId)
        {
            var ret = new StringBuilder();
            // Each level's block reads and writes only its own variable, so the order in which the
            // keys are enumerated does not change the values declared.
            foreach (var level in ApneaThresholdLevels.Keys)
            {
                ret.Append(@"DECLARE @" + level + "ApneaThreshold INT = ");
                // Without an office the variable starts as NULL, so the SystemValue lookup always
                // runs. If an office id matches no row, the subquery also yields NULL and the same
                // fallback applies.
                ret.Append(!officeId.HasValue ? "NULL" : string.Format("(SELECT TOP 1 {0}ApneaThreshold FROM Office WHERE Office.Office = {1})", level, officeId.Value));
                ret.AppendLine(";");

                ret.AppendLine(@"IF @" + level + "ApneaThreshold IS NULL");
                ret.AppendLine(@"    SET @" + level + @"ApneaThreshold = (SELECT TOP 1 ItemValue FROM SystemValue WHERE ItemName = '" + level + @"ApneaThreshold');");

                ret.AppendLine(@"IF @" + level + "ApneaThreshold IS NULL");
                ret.AppendLine(string.Format(@"    SET @{0}ApneaThreshold = {1};", level, ApneaThresholdLevels[level]));
            }

            return ret.ToString();
        }

        /// <summary>
        /// customFilter must parse as an int; it is the AHI cutoff for Less and GreaterOrEqual.
        /// Only the parsed integer, never the raw string, is written into the SQL. ReportNotReady
        /// also needs a parsable value, otherwise it returns no patients.
        /// </summary>
        private static void ApplySpecificSleepApneaCriteriaStatements(
            PatientWidgetFilterEnum filter, string customFilter,
            out string preliminaryStatements, out string joinStatement, out string whereStatement, out string groupByStatement)
        {
            preliminaryStatements = null;
            groupByStatement = null;

            int customFilterInt;
            if (int.TryParse(customFilter, out customFilterInt))
            {
                joinStatement =
                    @"
JOIN Patient p2 ON p2.Patient = _patients.Patient
LEFT JOIN Office o ON o.Office = p2.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                switch (filter)
                {
                    case PatientWidgetFilterEnum.SpecificSleepApneaCriteria_ReportNotReady:
                        // The two AHI filters exclude this same "not ready" condition with NOT, so
                        // a report that is not ready counts in neither AHI bucket. For a patient
                        // without an office, o.ShowAnalysis is NULL. This test then never passes,
                        // and the NOT test passes only when r.Locked is non-zero and not NULL.
                        whereStatement = @"o.ShowAnalysis = 0 AND r.Locked = 0";
                        break;
                    case PatientWidgetFilterEnum.SpecificSleepApneaCriteria_Less:
                        // Example: customFilter "15" produces "rv.AHI < 15 AND NOT (o.ShowAnalysis
                        // = 0 AND r.Locked = 0)".
                        whereStatement = string.Format(@"rv.AHI < {0} AND NOT ({1})", customFilterInt, @"o.ShowAnalysis = 0 AND r.Locked = 0");
                        break;
                    case PatientWidgetFilterEnum.SpecificSleepApneaCriteria_GreaterOrEqual:
                        whereStatement = string.Format(@"rv.AHI >= {0} AND NOT ({1})", customFilterInt, @"o.ShowAnalysis = 0 AND r.Locked = 0");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("filter", filter, null);
                }
            }
            else
            {
                joinStatement = null;
                // "1 != 1" is always false, so an empty or non-numeric customFilter yields an
                // empty table instead of an error.
                whereStatement = "1 != 1";
            }
        }

        /// <summary>
        /// Each care pathway filter sets its own fragments; any fragment left as an empty string
        /// adds nothing to the template. Most filters combine the latest-study AHI, an office
        /// threshold and device or compliance state.
        /// </summary>
        private static void ApplyPatientsCarePathwayStatements(PatientWidgetFilterEnum filter,
            out string preliminaryStatements, out string joinStatement, out string whereStatement, out string groupByStatement)
        {
            preliminaryStatements = "";
            joinStatement = "";
            whereStatement = "";
            groupByStatement = "";
            // Midnight 31 days before today, written as a text literal into the compliance windows
            // below, so those windows cover the last 31 days plus today.
            string prevMonth = DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd HH:mm:ss.fff");

            switch (filter)
            {
                // A patient qualifies through a device-init row with one of the two statuses or
                // through any study. Both joins are LEFT joins, so a patient lacking one side can
                // still match through the other.
                case PatientWidgetFilterEnum.PatientsCarePathway_InitWithWp:
                    joinStatement = @"
LEFT JOIN Study s ON s.Patient = _patients.Patient
LEFT JOIN PatientInitDevice pid ON pid.Patient = _patients.Patient";
                    whereStatement = "pid.PIDStatus = 'Device Initialized' OR pid.PIDStatus = 'WP1 Registered' OR s.Study IS NOT NULL";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_NotInitWithWp:
                    // Uses the same condition as InitWithWp, negated with NOT EXISTS and
                    // correlated on _patients.Patient. Under the same scope, the two filters
                    // therefore split the patients between them.
                    whereStatement = @" NOT EXISTS(
SELECT 1 FROM Patient 
LEFT JOIN Study s ON s.Patient = Patient.Patient
LEFT JOIN PatientInitDevice pid ON pid.Patient = Patient.Patient 
WHERE (pid.PIDStatus = 'Device Initialized' OR pid.PIDStatus = 'WP1 Registered' OR s.Study IS NOT NULL) AND Patient.Patient = _patients.Patient)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_TestedWithWp:
                    // Tested means the latest study that has result values carries a non-null AHI.
                    joinStatement = @"
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";
                    whereStatement = "rv.AHI IS NOT NULL";
                    break;
                // Matches a patient with some result whose values row is missing (the LEFT JOIN
                // leaves rv.ResultValues NULL) or has a NULL AHI. The NOT IN then removes anyone
                // already in the tested set, so the two filters never overlap.
                case PatientWidgetFilterEnum.PatientsCarePathway_WPStudyFailed:
                    joinStatement = @"
JOIN Study s ON s.Patient = _patients.Patient
JOIN Result r ON r.Study = s.Study
LEFT JOIN ResultValues rv ON rv.Result = r.Result";
                    whereStatement = @"(rv.AHI IS NULL OR rv.ResultValues IS NULL) AND _patients.Patient NOT IN (
SELECT Patient.Patient FROM Patient
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result
WHERE rv.AHI IS NOT NULL)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_NotTestedWithWp:
                    joinStatement = @"
LEFT JOIN Study s ON s.Patient = _patients.Patient
LEFT JOIN PatientInitDevice pid ON pid.Patient = _patients.Patient";

                    // Initialized patients, by the InitWithWp condition, who are in neither the
                    // tested set nor the failed set; the UNION rebuilds those two sets here.
                    whereStatement = @" (pid.PIDStatus = 'Device Initialized' OR pid.PIDStatus = 'WP1 Registered' OR s.Study IS NOT NULL) AND _patients.Patient NOT IN (
SELECT Patient.Patient FROM Patient 
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result
WHERE rv.AHI IS NOT NULL
UNION
SELECT Patient.Patient FROM Patient 
JOIN Study s ON s.Patient = Patient.Patient
JOIN Result r ON r.Study = s.Study
LEFT JOIN ResultValues rv ON rv.Result = r.Result
WHERE rv.AHI IS NULL OR rv.ResultValues IS NULL)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_FoundToHaveSdb:
                    // Default threshold, used through ISNULL when the patient has no office or the
                    // office's SleepApneaThreshold is NULL. If the setting is also missing, the
                    // comparison is unknown and the patient is excluded.
                    preliminaryStatements = @"DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    // AHI at or above the threshold, with reports that are not ready excluded.
                    // NegativeApnea below uses the same joins with "<", so the two filters split
                    // the ready reports at the threshold.
                    whereStatement = @"rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_ReportNotReady:
                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    // The Office join is a LEFT join, so a patient without an office has a NULL
                    // ShowAnalysis and never matches here.
                    whereStatement = @"o.ShowAnalysis = 0 AND r.Locked = 0";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_NegativeApnea:
                    preliminaryStatements = @"DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    whereStatement = @"rv.AHI < ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_FinishedThreeMonthProgram:
                    preliminaryStatements = @"DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    // FinishedThreeMonthProgram and TxNotSetup share the FoundToHaveSdb condition
                    // and differ only in IsDMEActive = 1 versus 0. Together they split those
                    // patients, except when the flag is NULL, where the patient matches neither.
                    whereStatement = @"_patients.IsDMEActive = 1 AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_TxNotSetup:
                    preliminaryStatements = @"DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    whereStatement = @"_patients.IsDMEActive = 0
AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_CpapCompliance:
                    preliminaryStatements = @"DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result
OUTER APPLY
    (
        SELECT 
        COUNT(1) AS DaysWithUsageMoreThan4Hours
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patients.Patient AND pc.Date >= '" + prevMonth + @"' AND pc.UsageMinutes >= 240 -- we count on single record per date
    ) AS t1
OUTER APPLY
    (
        SELECT 
        AVG(pc.UsageMinutes) AS AverageUsageMinutes,
        COUNT(DISTINCT pc.Date) AS DatesForPeriod
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patients.Patient AND pc.Date >= '" + prevMonth + @"'
    ) AS t2";

                    // Adherent means at least 21 dates in the window with 240 or more usage
                    // minutes, or an average of at least 240 over at least 30 distinct dates.
                    // Example: 22 days at 300 minutes passes the first test. The OUTER APPLY
                    // aggregates always return one row, so a patient with no compliance rows gets
                    // a count of 0 and a NULL average, and fails both tests.
                    whereStatement = @"
(t1.DaysWithUsageMoreThan4Hours >= 21 OR (t2.AverageUsageMinutes >= 240 AND t2.DatesForPeriod >= 30)) AND _patients.IsDMEActive = 1
AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";

                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_ComplianceInactive:
                    // Both settings come from SystemValue. If the inactive-days item is missing,
                    // the variable is NULL and the DATEDIFF comparison excludes everyone.
                    preliminaryStatements = @"
DECLARE @MaxNumberInactiveDays INT = (SELECT itemValue FROm SystemValue WHERE ItemName ='Philips Respironics Max Number of Inactive Days');" +
@"
DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    // Days from the newest compliance date, or from the last device connection
                    // date when the patient has no compliance rows, up to now must exceed the
                    // setting. If both dates are NULL, DATEDIFF is NULL and the patient is
                    // excluded.
                    whereStatement = @"DATEDIFF(DAY, 
ISNULL((SELECT TOP(1) [PatientCompliance].[Date] 
FROM [PatientCompliance] 
WHERE [PatientCompliance].[Patient] = _patients.[Patient] 
ORDER BY [PatientCompliance].[Date] DESC), _patients.DMEDeviceLastConnectionDate),GETDATE()) > @MaxNumberInactiveDays 
AND _patients.IsDMEActive = 1 AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_Under30Days:
                    preliminaryStatements = @"
DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    // Unlike ComplianceInactive, this orders by date ascending, so it measures
                    // days since the earliest compliance record. With no records, it falls back to
                    // the last device connection date.
                    whereStatement = @"DATEDIFF(DAY, 
ISNULL((SELECT TOP(1) [PatientCompliance].[Date] 
FROM [PatientCompliance] 
WHERE [PatientCompliance].[Patient] = _patients.[Patient] 
ORDER BY [PatientCompliance].[Date] ASC), _patients.DMEDeviceLastConnectionDate),GETDATE()) < 30 
AND _patients.IsDMEActive = 1 AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";
                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_NotComplying:
                    preliminaryStatements = @"
DECLARE @MaxNumberInactiveDays INT = (SELECT itemValue FROm SystemValue WHERE ItemName ='Philips Respironics Max Number of Inactive Days');" +
@"
DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result";

                    // Active patients over the threshold with a ready report, minus the adherent
                    // set (the same 21-day and 30-date tests as CpapCompliance) and minus the
                    // inactive set (the same days-since-last-record test as ComplianceInactive),
                    // joined by UNION.
                    whereStatement = @"_patients.IsDMEActive = 1 AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) 
AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0) AND _patients.Patient NOT IN (
SELECT _patient2.Patient FROM Patient _patient2
OUTER APPLY
    (
        SELECT 
        COUNT(1) AS DaysWithUsageMoreThan4Hours
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patient2.Patient AND pc.Date >= '" + prevMonth + @"' AND pc.UsageMinutes >= 240 -- we count on single record per date
    ) AS t1
OUTER APPLY
    (
        SELECT 
        AVG(pc.UsageMinutes) AS AverageUsageMinutes,
        COUNT(DISTINCT pc.Date) AS DatesForPeriod
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patient2.Patient AND pc.Date >= '" + prevMonth + @"'
    ) AS t2
WHERE (t1.DaysWithUsageMoreThan4Hours >= 21 OR (t2.AverageUsageMinutes >= 240 AND t2.DatesForPeriod >= 30)) AND _patient2.IsDMEActive = 1
UNION 
SELECT _patient3.Patient FROm Patient _patient3
WHERE DATEDIFF(DAY, 
ISNULL((SELECT TOP(1) [PatientCompliance].[Date] 
FROM [PatientCompliance] 
WHERE [PatientCompliance].[Patient] = _patient3.[Patient] AND _patient3.IsDMEActive = 1
ORDER BY [PatientCompliance].[Date] DESC), _patient3.DMEDeviceLastConnectionDate),GETDATE()) > @MaxNumberInactiveDays
)";

                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_ResidualAhiGreaterThanTen:
                    preliminaryStatements = @"DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result
OUTER APPLY
    (
        SELECT 
        COUNT(1) AS DaysWithUsageMoreThan4Hours
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patients.Patient AND pc.Date >= '" + prevMonth + @"' AND pc.UsageMinutes >= 240 -- we count on single record per date
    ) AS t1
OUTER APPLY
    (
        SELECT 
        AVG(pc.UsageMinutes) AS AverageUsageMinutes,
        COUNT(DISTINCT pc.Date) AS DatesForPeriod
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patients.Patient AND pc.Date >= '" + prevMonth + @"'
    ) AS t2
OUTER APPLY (
    SELECT TOP(1) AHI, AHIc FROM PatientCompliance WHERE Patient = _patients.Patient ORDER BY Date DESC
) AS LastPatientCompliance";

                    // Adds the AHI of the newest compliance row to the CpapCompliance conditions.
                    // A value of exactly 10 goes to ResidualAhiLessThanTen, which tests "<= 10". A
                    // patient with no compliance rows gets NULL from the OUTER APPLY and matches
                    // neither filter.
                    whereStatement = @"
LastPatientCompliance.AHI > 10 AND (t1.DaysWithUsageMoreThan4Hours >= 21 OR (t2.AverageUsageMinutes >= 240 AND t2.DatesForPeriod >= 30)) AND _patients.IsDMEActive = 1
AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";

                    break;
                case PatientWidgetFilterEnum.PatientsCarePathway_ResidualAhiLessThanTen:
                    preliminaryStatements = @"DECLARE @DefaultSleepApneaThreshold INT = (SELECT ItemValue FROM SystemValue WHERE ItemName = 'SleepApneaThreshold');";

                    joinStatement = @"
LEFT JOIN Office o ON o.Office = _patients.Office
" + GetLastStudyJoinSql() + @"
JOIN Result r ON r.Study = _lastStudy.Study
JOIN ResultValues rv ON rv.Result = r.Result
OUTER APPLY
    (
        SELECT 
        COUNT(1) AS DaysWithUsageMoreThan4Hours
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patients.Patient AND pc.Date >= '" + prevMonth + @"' AND pc.UsageMinutes >= 240 -- we count on single record per date
    ) AS t1
OUTER APPLY
    (
        SELECT 
        AVG(pc.UsageMinutes) AS AverageUsageMinutes,
        COUNT(DISTINCT pc.Date) AS DatesForPeriod
        FROM PatientCompliance pc 
        WHERE pc.Patient=_patients.Patient AND pc.Date >= '" + prevMonth + @"'
    ) AS t2
OUTER APPLY (
    SELECT TOP(1) AHI, AHIc FROM PatientCompliance WHERE Patient = _patients.Patient ORDER BY Date DESC
) AS LastPatientCompliance";

                    whereStatement = @"
LastPatientCompliance.AHI <= 10 AND (t1.DaysWithUsageMoreThan4Hours >= 21 OR (t2.AverageUsageMinutes >= 240 AND t2.DatesForPeriod >= 30)) AND _patients.IsDMEActive = 1
AND rv.AHI >= ISNULL(o.SleepApneaThreshold, @DefaultSleepApneaThreshold) AND NOT (o.ShowAnalysis = 0 AND r.Locked = 0)";

                    break;
                default:
                    throw new ArgumentOutOfRangeException("filter", filter, null);
            }
        }

        #endregion

        #region sql helpers

        /// <summary>
        /// Returns a condition on officeFieldName in one of three modes. An explicit officeId gives
        /// a plain equality. A user in the all-office roles sees patients with no office or in any
        /// active office of the organization. Any other user sees only patients in active offices
        /// linked to the login through OfficeLogin, and patients with a NULL office are excluded in
        /// that case.
        /// </summary>
        private static string GetOfficeFilterSql(DashboardUser currentUser, string officeFieldName, int? officeId)
        {
            if (officeId.HasValue)
            {
                // Get by specific office
                return string.Format(@"{0}={1}", officeFieldName, officeId);
            }

            if (currentUser.IsInRole(OfficeHelper.AllOfficeRoles))
            {
                // Get by all offices
                return string.Format(@"
({0} IS NULL OR {1} IN (
    SELECT o.Office
    FROM Office o
    WHERE o.Active = 1 AND o.Organization = {2}
))", officeFieldName, officeFieldName, currentUser.OrganizationId);
            }

            // Get by user's offices
            return string.Format(@"
{0} IN (
    SELECT o.Office
    FROM OfficeLogin ol
    LEFT JOIN Office o ON ol.Office = o.Office
    WHERE o.Active = 1 AND ol.Login = {1} AND o.Organization = {2}
)", officeFieldName, currentUser.Id, currentUser.OrganizationId);
        }

        /// <summary>
        /// Returns a condition on CreateDate or AblationDate from a start date computed back from
        /// today's midnight. AddMonths keeps the day of the month and clamps it to the last valid
        /// day when that day doesn't exist. Example: _2Week gives "_patients.CreateDate &gt;=
        /// '&lt;midnight 14 days ago&gt;'".
        /// </summary>
        private static string GetPeriodFilterSql(DashboardUser currentUser, string patientTableName, PeriodEnum period)
        {
            DateTime today = DateTime.Today;
            DateTime periodStartDate;

            switch (period)
            {
                case PeriodEnum._1Week:
                    periodStartDate = today.AddDays(-7);
                    break;
                case PeriodEnum._2Week:
                    periodStartDate = today.AddDays(-14);
                    break;
                case PeriodEnum._1Month:
                    periodStartDate = today.AddMonths(-1);
                    break;
                case PeriodEnum._3Month:
                    periodStartDate = today.AddMonths(-3);
                    break;
                case PeriodEnum._6Month:
                    periodStartDate = today.AddMonths(-6);
                    break;
                case PeriodEnum._12Month:
                    periodStartDate = today.AddMonths(-12);
                    break;
                case PeriodEnum._24Month:
                    periodStartDate = today.AddMonths(-24);
                    break;
                case PeriodEnum._36Month:
                    periodStartDate = today.AddMonths(-36);
                    break;
                case PeriodEnum._30DayPostAblation:
                    periodStartDate = today.AddDays(-30);
                    break;
                case PeriodEnum._90DayPostAblation:
                    periodStartDate = today.AddDays(-90);
                    break;
                case PeriodEnum._180DayPostAblation:
                    periodStartDate = today.AddDays(-180);
                    break;
                case PeriodEnum.AllTime:
                default:
                    // For AllTime and unknown values this date is never written into SQL, because
                    // the second switch returns "1=1" for both.
                    periodStartDate = today;
                    break;
            }

            // Since Today is midnight, the time part of the text is always zero, so the comparison
            // includes the whole start day.
            var dateString = periodStartDate.ToString("yyyy-MM-dd HH:mm:ss.fff");
            switch (period)
            {
                case PeriodEnum._1Week:
                case PeriodEnum._2Week:
                case PeriodEnum._1Month:
                case PeriodEnum._3Month:
                case PeriodEnum._6Month:
                case PeriodEnum._12Month:
                case PeriodEnum._24Month:
                case PeriodEnum._36Month:
                    return patientTableName + ".CreateDate >= '" + dateString + "'";

                // filter depends on ablation date
                case PeriodEnum._30DayPostAblation:
                case PeriodEnum._90DayPostAblation:
                case PeriodEnum._180DayPostAblation:
                    // The post-ablation periods filter on AblationDate, so patients with a NULL
                    // AblationDate never pass them.
                    return patientTableName + ".AblationDate >= '" + dateString + "'";

                case PeriodEnum.AllTime:
                    return "1=1";

                default:
                    return "1=1";
            }
        }

        /// <summary>
        /// Derived table holding each patient's highest Study id among studies that have at least
        /// one Result with a ResultValues row. Its inner joins drop patients who have no such
        /// study, and callers must alias the Patient table as _patients for the ON clause to bind.
        /// </summary>
        private static string GetLastStudyJoinSql()
        {
            return @"JOIN (
    SELECT s1.Patient, MAX(s1.Study) AS Study
    FROM Study s1
    JOIN Result r1 ON r1.Study = s1.Study
    JOIN ResultValues rv1 ON rv1.Result = r1.Result
    GROUP BY s1.Patient
) AS _lastStudy ON _lastStudy.Patient = _patients.Patient";
        }

        #endregion
    }
}
