/*
 * Restricts interpreter pool search for non-administrators: the New action is removed and results
 * are limited to pools where the user's login is a pool manager.
 */
using System;
using System.Collections.Generic;
using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class InterpreterPoolSearchRules : CSVCleanUpRules
    {
        public override CanDisplaySearchEnum CanDisplaySearch(ref dbFind Find)
        {
            if (Find.Profile["ROLE_NAME"].ToLower()!="administrator")
            {
                Find.Actions.Remove("New");
            }

            return base.CanDisplaySearch(ref Find);
        }

        public override CanExecuteEnum CanExecute(ref dbFind Find)
        {
            if (Find.Profile["ROLE_NAME"].ToLower() != "administrator")
            {
                // This assignment replaces any earlier AdditionalWhereClause rather than appending
                // to it.
                Find.AdditionalWhereClause = "InterpreterPool.InterpreterPool IN (" +
                       "SELECT InterpreterPool " +
                       "FROM   InterpreterPoolLogin " +
                       "WHERE  Login = " + Find.Profile["LOGIN"] + " AND IsPoolManager = 1)";
            }

            return base.CanExecute(ref Find);
        }
    }
}
