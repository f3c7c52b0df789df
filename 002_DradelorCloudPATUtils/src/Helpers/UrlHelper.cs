using System.Configuration;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    public static class UrlHelper
    {
        /// <summary>
        /// The site's address ending in /: the baseUrl setting, else the current request's scheme
        /// and host.
        /// </summary>
        public static string BaseUrl()
        {
            var baseUrl = ConfigurationManager.AppSettings["baseUrl"];
            if (string.IsNullOrEmpty(baseUrl) && CurrentRequest.GetCurrentRequest() != null)
            {
                baseUrl = CurrentRequest.GetCurrentRequest().Url.GetLeftPart(System.UriPartial.Authority);
            }
            return (baseUrl ?? string.Empty).TrimEnd('/') + "/";
        }
    }
}
