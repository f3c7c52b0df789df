/*
 * Rejects saving an appointment type when another row already has the same name, setting a
 * localized uniqueness error instead.
 */
using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class AppointmentTypeDetailsRules : BusinessRulesBase
    {
        #region WAF events
        public override bool IsValid(ref dbRecord Record, bool FieldsAreValid)
        {
            string checkSQL = "SELECT COUNT(1) " +
                              "FROM AppointmentType " +
                              "WHERE Name = " + CommonDb.PrepSQL(Record.Fields["Name"].Value);

            // When editing, the row itself is excluded so that keeping its own name is not counted
            // as a duplicate; a new record has no key, so every row is checked.
            if (!string.IsNullOrEmpty(Record.PrimaryKeyValue))
            {
                checkSQL += " AND AppointmentType <> " + CommonDb.PrepSQL(Record.PrimaryKeyValue);
            }

            // Any count above zero stops validation here, before the base checks run.
            if ((int)CommonDb.ExecuteScalar(Record.ConnectionString, checkSQL) > 0)
            {
                Record.ErrorText = SystemStrings.GetSystemStringLocalized("DBRECORD_ERRORTEXT_UPDATEUNIQUENESSCONSTRAINT");
                return false;
            }

            return base.IsValid(ref Record, FieldsAreValid);
        }
        #endregion
    }
}
