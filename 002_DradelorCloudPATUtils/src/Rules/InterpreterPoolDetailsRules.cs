/*
 * Applies role rules to the interpreter pool detail form. CanRead turns the manager flag and the
 * per-login statistics of the linked login table into SQL subqueries keyed by the pool id.
 * CanDisplay then reads that flag to refuse non-managers and narrows the status pick lists.
 * CanCreate limits new pools to administrators, and IsValid checks the study limit and that each
 * status window is given whole or not at all.
 */
using System;
using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class InterpreterPoolDetailsRules : BusinessRulesBase
    {
        public override CanReadEnum CanRead(ref dbRecord Record)
        {
            // SqlInteger puts either a plain integer or NULL into the subqueries below.
            // Administrators get the constant 1.0 as the flag; others get a count of their manager
            // rows in this pool.
            string poolId = SqlInteger(Record.PrimaryKeyValue);
            // Only Managers/Administrator can read this table
            if (Record.Profile["ROLE_NAME"].ToLower() == "administrator")
                Record.Fields["IsManagerOrAdmin"].DBColumnName = "(SELECT 1.0)";
            else
                Record.Fields["IsManagerOrAdmin"].DBColumnName =
                    "( SELECT COUNT(1) " +
                    "FROM InterpreterPoolLogin " +
                    " WHERE InterpreterPoolLogin.InterpreterPool = " + poolId +
                    "        AND        InterpreterPoolLogin.Login = " + Record.Profile["LOGIN"] +
                    "        AND        InterpreterPoolLogin.IsPoolManager = 1)";

            // get Assigned reviews per user in this pool
            Record.LinkedRecords["LoginsForPoolTable"].Fields["Assigned"].DBColumnName =
               "(" +
               "SELECT COUNT(1) " +
               "  FROM Result " +
               " WHERE InterpreterPool = " + poolId +
               " AND Review = InterpreterPoolLogin.Login " +
               " AND Locked = 0)";
            // Time1 is 'None' unless both ends of the first status window are set; then
            // ufn_InterpoolStats gets the pool, the row's login, 30 and the two statuses.
            Record.LinkedRecords["LoginsForPoolTable"].Fields["Time1"].DBColumnName =
                   "CASE WHEN Measure1StatusFrom IS NULL OR Measure1StatusTo IS NULL " +
                   "    THEN 'None' " +
                   "    ELSE dbo.ufn_InterpoolStats(" + poolId + ", InterpreterPoolLogin.Login, 30, " +
                   "                                Measure1StatusFrom, Measure1StatusTo)" +
                   "END";
            // Same expression as Time1, built from the second status window.
            Record.LinkedRecords["LoginsForPoolTable"].Fields["Time2"].DBColumnName =
                   "CASE WHEN Measure2StatusFrom IS NULL OR Measure2StatusTo IS NULL " +
                   "    THEN 'None' " +
                   "    ELSE dbo.ufn_InterpoolStats(" + poolId + ", InterpreterPoolLogin.Login, 30, " +
                   "                                Measure2StatusFrom, Measure2StatusTo)" +
                   "END";
            return base.CanRead(ref Record);
        }

        public override CanCreateEnum CanCreate(ref dbRecord Record)
        {
            // Only Administrator can create new Pools
            if (Record.Profile["ROLE_NAME"].ToLower() != "administrator")
            {
                Record.ErrorText = "You are not authorized to create this record";
                return CanCreateEnum.No;
            }
            return base.CanCreate(ref Record);
        }

        public override CanDisplayEnum CanDisplay(ref dbRecord Record)
        {
            // A new pool has no key, so the pick lists are narrowed without a pool clause and the
            // manager check below is not reached; creating one is gated by CanCreate.
            if (string.IsNullOrEmpty(Record.PrimaryKeyValue))
            {
                // From lists offer statuses 1 or 3, and To lists offer statuses 2 or 3.
                Record.Fields["Measure1StatusFrom"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (1,3)";
                Record.Fields["Measure2StatusFrom"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (1,3)";
                Record.Fields["Measure1StatusTo"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (2,3)";
                Record.Fields["Measure2StatusTo"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (2,3)";
                return base.CanDisplay(ref Record);
            }
            // Only Managers/Administrator can read this table
            if (Record.Profile["ROLE_NAME"].ToLower() != "administrator")
            {
                // The flag is the count subquery set in CanRead, so only a count that renders
                // exactly as "1" lets a non-administrator in; administrators skip this check.
                if (Record.Fields["IsManagerOrAdmin"].Value != "1")
                {
                    Record.ErrorText = "You are not authorized to display this record";
                    return CanDisplayEnum.No;
                }
                Record.Fields["PoolName"].setOptionSet(FieldOptions.ReadOnly, true);
                Record.Fields["Active"].setOptionSet(FieldOptions.ReadOnly, true);
            }
            string poolId = SqlInteger(Record.PrimaryKeyValue);
            // For an existing pool the lists also include statuses tied to this pool; with key 42,
            // each clause ends in InterpreterPool = 42.
            Record.Fields["Measure1StatusFrom"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (1,3) OR ResultStatus.InterpreterPool = " + poolId;
            Record.Fields["Measure2StatusFrom"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (1,3) OR ResultStatus.InterpreterPool = " + poolId;
            Record.Fields["Measure1StatusTo"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (2,3) OR ResultStatus.InterpreterPool = " + poolId;
            Record.Fields["Measure2StatusTo"].FK_AdditionalWhereClause = "ResultStatus.ResultStatus IN (2,3) OR ResultStatus.InterpreterPool = " + poolId;

            return base.CanDisplay(ref Record);
        }

        private static string SqlInteger(string value)
        {
            int parsed;
            // Returns the integer text of a parsable value, so "42" stays "42". Null, empty or
            // non-numeric input becomes the literal NULL, so callers can place the result straight
            // into SQL.
            return Int32.TryParse(value, out parsed)
                ? parsed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "NULL";
        }

        public override bool IsValid(ref dbRecord Record, bool FieldsAreValid)
        {
            int val;
            // validate max studies is not negative
            if (Int32.TryParse(Record.Fields["InterpMaxStudies"].Value, out val) && val < 0)
            {
                // Only a parsable negative number fails here; non-numeric text passes this check.
                Record.Fields["InterpMaxStudies"].ErrorText = MetastoreStrings.GetMetastoreString("ERR_INTERP_MAX_STUDIES");
                FieldsAreValid = false;
            }

            //validate AD time frames - either both or none
            if ((Record.Fields["Measure1StatusFrom"].Value == "" && Record.Fields["Measure1StatusTo"].Value != "") ||
                (Record.Fields["Measure1StatusFrom"].Value != "" && Record.Fields["Measure1StatusTo"].Value == ""))
            {
                // Exactly one filled end of the first window fails, with the error shown on the
                // From field; both empty or both set pass.
                Record.Fields["Measure1StatusFrom"].ErrorText = MetastoreStrings.GetMetastoreString("ERR_INTERP_NONE_OR_BOTH_MEASURES");
                FieldsAreValid = false;
            }

            //validate TR time frames - either both or none
            if ((Record.Fields["Measure2StatusFrom"].Value == "" && Record.Fields["Measure2StatusTo"].Value != "") ||
                (Record.Fields["Measure2StatusFrom"].Value != "" && Record.Fields["Measure2StatusTo"].Value == ""))
            {
                Record.Fields["Measure2StatusFrom"].ErrorText = MetastoreStrings.GetMetastoreString("ERR_INTERP_NONE_OR_BOTH_MEASURES");
                FieldsAreValid = false;
            }
            // Every failure is collected before the base call, so each broken field gets its
            // message in one pass.
            return base.IsValid(ref Record, FieldsAreValid);
        }
    }
}
