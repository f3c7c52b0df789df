/*
 * Builds a dictionary with one entry for each name from ParametersNames.GetValues. Each value is
 * taken from a parsed query string or from the given collection, and names absent from the input
 * map to null.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace Dradelor.Utils
{
    public class Options : Dictionary<string, string>
    {
        public Options(string query)
        {
            NameValueCollection paramsCollection = HttpUtility.ParseQueryString(query);
            foreach (string parameter in ParametersNames.GetValues())
            {
                Add(parameter, paramsCollection.Get(parameter));
            }
        }

        public Options(NameValueCollection paramsCollection)
        {
            foreach (string parameter in ParametersNames.GetValues())
            {
                Add(parameter, paramsCollection.Get(parameter));
            }
        }
    }
}
