/*
 * Sends one JSON request with HttpWebRequest and reads the answer back into TResponse with
 * Json.NET. Each public method only picks the HTTP verb and the kind of Authorization header, and
 * all of them go through Send. GET requests carry no body; every other verb serializes the data
 * and writes it before the answer is read. Nothing is kept between calls.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// JSON calls to REST services. The body of the answer is read back even for an error status,
    /// since the services put their error codes in it; a call that gets no answer throws.
    /// </summary>
    public static class RestApiHelper
    {
        public static TResponse GetRequest<TResponse>(string url, string bearerToken)
        {
            // A bearer token is used only by this GET; every other overload uses Basic credentials
            // or no Authorization header.
            return Send<object, TResponse>("GET", url, null, null, AuthorizationHeaderType.BearerToken, bearerToken, null);
        }

        public static TResponse GetRequest<TResponse>(string url, string user, string password)
        {
            return Send<object, TResponse>("GET", url, null, null, AuthorizationHeaderType.BasicCredentials, user, password);
        }

        public static TResponse PostRequest<TRequest, TResponse>(string url, TRequest data, string user, string password, string contentType)
        {
            return Send<TRequest, TResponse>("POST", url, data, contentType, AuthorizationHeaderType.BasicCredentials, user, password);
        }

        public static TResponse PutRequest<TRequest, TResponse>(string url, TRequest data, string user, string password, string contentType)
        {
            return Send<TRequest, TResponse>("PUT", url, data, contentType, AuthorizationHeaderType.BasicCredentials, user, password);
        }

        public static TResponse PostRequest<TRequest, TResponse>(string url, TRequest data, string contentType)
        {
            // No Authorization header is sent, and credential and password are passed as null and
            // never read.
            return Send<TRequest, TResponse>("POST", url, data, contentType, AuthorizationHeaderType.None, null, null);
        }

        public static TResponse DeleteRequest<TRequest, TResponse>(string url, TRequest data, string contentType)
        {
            return Send<TRequest, TResponse>("DELETE", url, data, contentType, AuthorizationHeaderType.None, null, null);
        }

        /// <summary>
        /// A null data sends an empty body; an empty answer gives default(TResponse).
        /// </summary>
        private static TResponse Send<TRequest, TResponse>(string method, string url, TRequest data, string contentType,
            AuthorizationHeaderType authorization, string credential, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            if (authorization == AuthorizationHeaderType.BasicCredentials)
            {
                // The user and password are joined with a colon, encoded as UTF-8 and then as
                // Base64. For example, "a" and "b" give "a:b", which becomes "Basic YTpi".
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential + ":" + password));
            }
            else if (authorization == AuthorizationHeaderType.BearerToken)
            {
                // The token is sent exactly as given, with no encoding.
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + credential;
            }

            // DELETE and PUT also get a body here, not only POST. When data is null the body is
            // empty and Content-Length is 0.
            if (method != "GET")
            {
                // The body is always JSON from Json.NET, whatever contentType says; contentType
                // only sets the header.
                var body = data == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                // Opening the request stream already connects. A failure here is not caught below
                // and goes up to the caller as a WebException.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            string answer;
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    answer = reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    answer = reader.ReadToEnd();
                }
            }
            // A body of whitespace gives default(TResponse), which is null for a class. A body
            // that is not JSON, such as an HTML error page, makes Json.NET throw.
            return string.IsNullOrWhiteSpace(answer) ? default(TResponse) : JsonConvert.DeserializeObject<TResponse>(answer);
        }
    }
}
