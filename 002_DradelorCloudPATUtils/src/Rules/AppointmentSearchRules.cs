/*
 * Restricts appointment searches both when the search form is shown and when it runs. For the
 * specialist role, the Office lookup and the results are limited to offices the login reviews or
 * reaches through an interpreter pool, and the Queue tab is disabled when InterpreterPoolActions
 * reports no visible pools. For every role, the IP-address restriction is then applied to the same
 * Find.
 */
using Dradelor.CloudPAT.Utils.IPAddress;
using Dradelor.CloudPAT.Utils.ObjectActions;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class AppointmentSearchRules : CSVCleanUpRules
    {
        #region WAF events
        public override CanDisplaySearchEnum CanDisplaySearch(ref dbFind Find)
        {
            // The role name is lowercased first, so any casing of "Specialist" matches.
            if (Find.Profile["ROLE_NAME"].ToLower() == "specialist")
            {
                if (Find.TabActions.Contains("Queue") && !InterpreterPoolActions.CanSeePools(ref Find))
                {
                    Find.TabActions["Queue"].Options |= ActionOptions.Disabled;
                }

                Find.Fields["Office"].FK_AdditionalWhereClause = SpecialistOfficeAdditionalWhereClause(ref Find);
            }

            PatientDataRestriction.RestrictPatientFindByIPAddress(ref Find);

            return base.CanDisplaySearch(ref Find);
        }

        public override CanExecuteEnum CanExecute(ref dbFind Find)
        {
            if (Find.Profile["ROLE_NAME"].ToLower() == "specialist")
            {

                // This assigns the whole clause and is set before the IP-address restriction
                // below, which works on the same Find afterwards.
                Find.AdditionalWhereClause = SpecialistOfficeAdditionalWhereClause(ref Find);
            }

            PatientDataRestriction.RestrictPatientFindByIPAddress(ref Find);

            return base.CanExecute(ref Find);
        }

        /// <summary>OUTPATIENTS-139
        /// Filter the studies list shown to the specialist by offices' review, or pools.
        /// </summary>
        /// <param name="Find">The search being displayed or executed</param>
        /// <returns>The where clause restricting the offices</returns>
        private string SpecialistOfficeAdditionalWhereClause(ref dbFind Find)
        {
            // Unions two office sets: offices whose Reviewer row for table 'Office' names this
            // login, and offices linked to any interpreter pool the login belongs to. For example,
            // reviewing office 3 and sitting in a pool attached to office 7 yields offices 3 and
            // 7.
            return
            "Office.Office IN (" +
            "  SELECT Reviewer.Table_Key   " +
            "  FROM Reviewer  " +
            "  WHERE Reviewer.Table_Name='Office' AND Reviewer.Review = " + Find.Profile["LOGIN"] +
            "  UNION  " +
            "  SELECT Office   " +
            "  FROM OfficeInterpreterPool   " +
            "  JOIN InterpreterPoolLogin     " +
            "    ON InterpreterPoolLogin.InterpreterPool = OfficeInterpreterPool.InterpreterPool  " +
            "  WHERE InterpreterPoolLogin.Login = " + Find.Profile["LOGIN"] + ")";
        }

        #endregion
    }
}
