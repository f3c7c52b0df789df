using System.Xml;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// Derived classes override PostProcessResults to change search results; the base does nothing.
    /// </summary>
    public class DbFindResultsHelper
    {
        /// <summary>
        /// Sample for overriding... please note that you don't have to call the method's base... 
        /// </summary>
        /// <param name="find"></param>
        /// <param name="doc"></param>
        public virtual void PostProcessResults(ref dbFind find, ref XmlDocument doc)
        {
        }
    }
}
