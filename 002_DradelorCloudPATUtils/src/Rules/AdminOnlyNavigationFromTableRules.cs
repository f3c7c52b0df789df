/*
 * Hides table-row navigation for any user whose profile role, compared in lower case, is not
 * administrator, by clearing the navigate column before the base display check.
 */
using System;
using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class AdminOnlyNavigationFromTableRules : BusinessRulesBase
    {
        public override CanDisplayEnum CanDisplay(ref dbRecord Record)
        {
            if (Record.Profile["ROLE_NAME"].ToLower() != "administrator")
            {    
                Record.TableNavigateColName = null;
            }          
            
            return base.CanDisplay(ref Record);
        }
    }
}
