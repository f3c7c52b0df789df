using Newtonsoft.Json;
using Spring.Http;
using Spring.Http.Client;
using Spring.Rest.Client;
using System;
using System.IO;
using System.Text;

namespace Dradelor.Utils
{
    public class RestErrorHandler : IResponseErrorHandler
    {
        #region IResponseErrorHandler Members

        /// <summary>
        /// Any JSON response is treated as an error and handled by HandleError, whatever its status
        /// code. That is why successful calls to the server use byte-array converters.
        /// </summary>
        public bool HasError(Uri requestUri, HttpMethod requestMethod, IClientHttpResponse response)
        {
            string contentType = response.Headers["Content-Type"];
            if (contentType != null && contentType.Contains("application/json"))
                // If our Custom Error result is set - we will handle it
                return true;

            // Otherwise the error is not ours. Let the framework to inspect the response status code.
            return false;
        }

        public void HandleError(Uri requestUri, HttpMethod requestMethod, IClientHttpResponse response)
        {
            response.Headers["Content-Type"] = "application/json;charset=utf-8";
            // The body is read to its end, whether it comes with a length or chunked.
            var body = new MemoryStream();
            response.Body.CopyTo(body);
            byte[] responseByteArray = body.ToArray();

            // If nothing could be read, no exception is thrown and the response passes through as
            // if it had no error.
            if (responseByteArray.Length > 0)
            {
                string responseString = Encoding.UTF8.GetString(responseByteArray);
                HttpErrorResult errResult = JsonConvert.DeserializeObject<HttpErrorResult>(responseString);
                var x = new Exception(errResult.ErrorDescription);
                x.Data.Add("errorResult", errResult);

                throw x;
            }
        }

        #endregion
    }
}
