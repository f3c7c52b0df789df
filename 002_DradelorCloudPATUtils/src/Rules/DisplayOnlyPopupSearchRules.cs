using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class DisplayOnlyPopupSearchRules : SearchRulesBase
    {
        /// <summary>
        /// To preserve a page XSRF token when we are displayed as a DD popup
        /// </summary>
        public override CanDisplaySearchEnum CanDisplaySearch(ref dbFind Find)
        {
            // Keeps the parent page's XSRF token when the search opens as a dropdown popup.
            Find.KeepPreviousXsrf = true;
            return base.CanDisplaySearch(ref Find);
        }
    }
}
