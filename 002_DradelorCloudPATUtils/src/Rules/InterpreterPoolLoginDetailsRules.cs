/*
 * Drives the page for one interpreter's membership in a pool, where pool managers pull queued
 * studies to that interpreter and release pulled ones. A pull or release arrives with _ean set.
 * CanRead runs the study action and swaps the record key back to the membership row, and
 * CanDisplay then redirects to a plain open URL carrying the outcome in _msg. CanRead also builds
 * the manager flag and filters two linked lists: studies pulled by this login, and the pool's
 * unpulled queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WAFdbComponents;
using Dradelor.CloudPAT.Utils.IPAddress;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class InterpreterPoolLoginDetailsRules : BusinessRulesBase
    {
        public override CanReadEnum CanRead(ref dbRecord Record)
        {
            // _ean is read from the request; any value other than pull or release just opens the
            // record.
            switch (CommonWeb.RequestItemAll("_ean").ToLower())
            {
                case "pull":
                    // On a pull, the incoming key is the study's result id, not the membership
                    // row, so it is saved before the key is replaced.
                    string mainPk = Record.PrimaryKeyValue;
                    // allow pull of the "next" study in the work queue, after pulling the current one
                    int val;
                    if (Int32.TryParse(CommonWeb.RequestItemAll("_nxtpky"), out val))
                    {
                        // _nxtpky carries the membership key from the row action URLs built below,
                        // so after this swap the record loads the membership row again.
                        Record.PrimaryKeyValue = CommonWeb.RequestItemAll("_nxtpky");
                    }
                    // Int32.Parse throws for a non-integer incoming key; AssignInTable then uses
                    // the swapped key as the membership id.
                    AssignInTable(ref Record, Int32.Parse(mainPk));
                    break;
                case "release":
                    // Release follows the same key swap as pull.
                    string mainPkReadPost = Record.PrimaryKeyValue;

                    if (Int32.TryParse(CommonWeb.RequestItemAll("_nxtpky"), out val))
                    {
                        Record.PrimaryKeyValue = CommonWeb.RequestItemAll("_nxtpky");
                    }
                    ReleaseInTable(ref Record, Int32.Parse(mainPkReadPost));
                    break;
                default:
                    break;
            }

            // Only Managers/Administrator can read this table
            if (Record.Profile["ROLE_NAME"].ToLower() == "administrator")
                Record.Fields["IsManagerOrAdmin"].DBColumnName = "(SELECT 1.0)";
            else
                Record.Fields["IsManagerOrAdmin"].DBColumnName =
                    "( SELECT COUNT(1) " +
                    "FROM InterpreterPoolLogin " +
                    " WHERE InterpreterPoolLogin.InterpreterPool = " + SqlInteger(Record.ForeignKeyValue) +
                    "        AND        InterpreterPoolLogin.Login = " + Record.Profile["LOGIN"] +
                    "        AND        InterpreterPoolLogin.IsPoolManager = 1)";

            // Get pulled studies list for this Row
            Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].PrimaryKeyValue = null;
            // Filter reviews of this interpreter
            Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].ForeignKeyColumn = "InterpreterPool";
            // The pulled list is bound to this record's pool; its own key was cleared above so it
            // lists rows instead of one.
            Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].ForeignKeyValue = Record.ForeignKeyValue;
            // and which are Pulled
            if (!String.IsNullOrEmpty(Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].WhereClause))
                Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].WhereClause += " And ";
            // Any existing filter is kept, joined with And. The clause matches results whose
            // reviewer is this membership row's login, and a non-numeric key becomes NULL.
            Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].WhereClause +=
                    "Result.Review = (SELECT Login FROM InterpreterPoolLogin WHERE InterpreterPoolLogin = " + SqlInteger(Record.PrimaryKeyValue) + ")";
            OfficeIPAddressVerifier.SetIsAllowPtInfoForIp(Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].Fields["IsAllowPtInfoForIp"], Record.Profile["ROLE_NAME"]);
            // Set "Release in table" action URL
            Record.LinkedRecords["ResultsForInterpreterPoolLoginDetails"].RowActions["Release"].Url =
                                        "wafForm.aspx?" +
                                        "_act=Open&" +
                                        "_tab=InterpreterPoolLogin&" +
                                        "_for=InterpreterPoolLoginDetails&" +
                                        "_fcl=InterpreterPool&" +
                                        "_fky=" + Record.ForeignKeyValue + "&" +
                                        "_nxtpky=" + Record.PrimaryKeyValue + "&" +
                                        "_ean=release";

            // Get queue studies list for this Row
            Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].PrimaryKeyValue = null;
            // Filter studies of this pool
            Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].ForeignKeyColumn = "InterpreterPool";
            // The queue list gets the same pool binding as the pulled list.
            Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].ForeignKeyValue = Record.ForeignKeyValue;
            // and which are not pulled
            if (!String.IsNullOrEmpty(Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].WhereClause))
                Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].WhereClause += " And ";
            // Only results with no reviewer yet are listed.
            Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].WhereClause +=  "Result.Review IS NULL";
            OfficeIPAddressVerifier.SetIsAllowPtInfoForIp(Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].Fields["IsAllowPtInfoForIp"], Record.Profile["ROLE_NAME"]);

            // Set "Pull in table" action URL
            Record.LinkedRecords["QueueForInterpreterPoolLoginDetails"].RowActions["Pull"].Url =
                                        "wafForm.aspx?" +
                                        "_act=Open&" +
                                        "_tab=InterpreterPoolLogin&" +
                                        "_for=InterpreterPoolLoginDetails&" +
                                        "_fcl=InterpreterPool&" +
                                        "_fky=" + Record.ForeignKeyValue + "&" +
                                        "_nxtpky=" + Record.PrimaryKeyValue + "&" +
                                        "_ean=pull";
            // Both row action URLs point back to this form with _nxtpky set to this record's key,
            // which lets the pull and release branches restore it.
            return base.CanRead(ref Record);
        }

        public override CanDisplayEnum CanDisplay(ref dbRecord Record)
        {
            // After a pull or release, the page is redirected to a plain open of the membership
            // row with the accumulated instruction and error text in _msg. Reloading that URL
            // carries no _ean, so the action is not repeated.
            switch (CommonWeb.RequestItemAll("_ean").ToLower())
            {
                case "pull":
                case "release":
                    System.Web.HttpContext.Current.Response.Redirect(
                        "wafForm.aspx?" +
                        "_act=Open&" +
                        "_tab=InterpreterPoolLogin&" +
                        "_for=InterpreterPoolLoginDetails&" +
                        "_fcl=InterpreterPool&" +
                        "_fky=" + Record.ForeignKeyValue + "&" +
                        "_pky=" + Record.PrimaryKeyValue + "&" +
                        "_msg=" + Record.ErrorText + Record.Instruction
                        );
                    break;
            }


            // The redirected message is shown as error text, success instructions included.
            string msg = CommonWeb.RequestItemAll("_msg");
            if (!String.IsNullOrEmpty(msg))
            {
                Record.ErrorText = msg;
            }

            // yet it is not possible to access other InterpreterPoolLogin than through IPPd
            // Only Interpreter-pool managers can read this table
            // The flag is read as a number: administrators get the decimal 1.0, managers a count.
            decimal isManagerOrAdmin;
            // Administrators get 1.0 and managers their manager row count: 1.0 and 1 both parse to
            // 1 and pass, while 0, 2 or unparsable text is refused.
            if (!Decimal.TryParse(Record.Fields["IsManagerOrAdmin"].Value, out isManagerOrAdmin) || isManagerOrAdmin != 1)
            {
                Record.ErrorText = "You are not authorized to display this record";
                return CanDisplayEnum.No;
            }
            // Pool manager but not Administrator cannot change anything, only pull or release studies in this pool. Hence remove Save and Delete button from this page
            if (Record.Profile["ROLE_NAME"].ToLower() != "administrator")
            {
                // With Save and Delete removed, non-administrator managers keep only the pull and
                // release row actions.
                Record.Actions.Remove("Save");
                Record.Actions.Remove("Delete");
            }
            return base.CanDisplay(ref Record);
        }

        private static string SqlInteger(string value)
        {
            int parsed;
            return Int32.TryParse(value, out parsed)
                ? parsed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "NULL";
        }

        /// <summary>
        /// Assigns the result to the membership row now in the record key, for the logged-in login,
        /// with administrators flagged. The returned message goes to Instruction on success and
        /// ErrorText on failure; any exception, including an unparsable key or login, becomes
        /// ERR_CANNOT_PULL.
        /// </summary>
        private void AssignInTable(ref dbRecord Record, int result)
        {
            try
            {
                string AssignInTableMsg;
                if (Dradelor.CloudPAT.Utils.ObjectActions.StudyActions.AssignResultInterpreterPoolLogin(Record.ConnectionString, result, Int32.Parse(Record.PrimaryKeyValue), Int32.Parse(Record.Profile["LOGIN"]), Record.Profile["ROLE_NAME"].ToLower() == "administrator", out AssignInTableMsg))
                {
                    Record.Instruction += AssignInTableMsg;
                }
                else
                {
                    Record.ErrorText += AssignInTableMsg;
                }
            }
            catch
            {
                Record.ErrorText += MetastoreStrings.GetMetastoreString("ERR_CANNOT_PULL");
            }
        }

        private void ReleaseInTable(ref dbRecord Record, int result)
        {
            try
            {
                var roleName = Record.Profile["ROLE_NAME"].ToLower();
                string ReleaseInTableMsg;
                // The release override flag is true for the administrator and customer service
                // roles; messages are routed as in AssignInTable, with ERR_CANNOT_RELEASE on any
                // exception.
                if (Dradelor.CloudPAT.Utils.ObjectActions.StudyActions.ReleaseResult(Record.ConnectionString, result, Int32.Parse(Record.Profile["LOGIN"]), roleName == "administrator" || roleName == "customer service", out ReleaseInTableMsg))
                {
                    Record.Instruction += ReleaseInTableMsg;
                }
                else
                {
                    Record.ErrorText += ReleaseInTableMsg;
                }
            }
            catch
            {
                Record.ErrorText += MetastoreStrings.GetMetastoreString("ERR_CANNOT_RELEASE");
            }
        }
    }
}
