using System.Configuration;
using System.Web;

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
            if (string.IsNullOrEmpty(baseUrl) && HttpContext.Current != null)
            {
                baseUrl = HttpContext.Current.Request.Url.GetLeftPart(System.UriPartial.Authority);
            }
            return (baseUrl ?? string.Empty).TrimEnd('/') + "/";
        }
    }
}
