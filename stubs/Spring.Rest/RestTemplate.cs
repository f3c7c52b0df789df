// Stand-in for Spring.Rest.Client (see Http.cs): RestTemplate with URI templates, message
// converters, a replaceable error handler and a request timeout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Spring.Http;
using Spring.Http.Client;
using Spring.Http.Converters;

namespace Spring.Rest.Client
{
    public interface IResponseErrorHandler
    {
        bool HasError(Uri requestUri, HttpMethod requestMethod, IClientHttpResponse response);
        void HandleError(Uri requestUri, HttpMethod requestMethod, IClientHttpResponse response);
    }

    public class HttpClientErrorException : Exception
    {
        public HttpClientErrorException(Uri uri, HttpStatusCode statusCode, string statusDescription)
            : base(string.Format("GET request for '{0}' resulted in {1:D} - {1} ({2}).", uri, statusCode, statusDescription))
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>
    /// The default handler: any 4xx or 5xx status is an error.
    /// </summary>
    public class DefaultResponseErrorHandler : IResponseErrorHandler
    {
        public bool HasError(Uri requestUri, HttpMethod requestMethod, IClientHttpResponse response)
        {
            return (int)response.StatusCode >= 400;
        }

        public void HandleError(Uri requestUri, HttpMethod requestMethod, IClientHttpResponse response)
        {
            // Every status from 400 up becomes HttpClientErrorException in this stub, whereas
            // Spring.NET's default handler raises HttpServerErrorException for 5xx statuses.
            throw new HttpClientErrorException(requestUri, response.StatusCode, response.StatusDescription);
        }
    }

    public class RestTemplate
    {
        private class Response : IClientHttpResponse
        {
            public HttpHeaders Headers { get; } = new HttpHeaders();
            public HttpStatusCode StatusCode { get; set; }
            public string StatusDescription { get; set; }
            public Stream Body { get; set; }
        }

        public RestTemplate()
        {
            MessageConverters = new List<IHttpMessageConverter> { new ByteArrayHttpMessageConverter(), new StringHttpMessageConverter() };
            ErrorHandler = new DefaultResponseErrorHandler();
            RequestFactory = new WebClientHttpRequestFactory();
        }

        public IList<IHttpMessageConverter> MessageConverters { get; set; }
        public IResponseErrorHandler ErrorHandler { get; set; }
        public IClientHttpRequestFactory RequestFactory { get; set; }

        public T GetForObject<T>(string url, params object[] uriVariables) where T : class
        {
            var index = 0;
            var expanded = Regex.Replace(url, @"\{([^{}]+)\}", m => Convert.ToString(uriVariables[index++]));
            return Execute<T>(expanded, HttpMethod.GET).Body;
        }

        public T GetForObject<T>(string url, IDictionary<string, object> uriVariables) where T : class
        {
            return Execute<T>(Expand(url, uriVariables), HttpMethod.GET).Body;
        }

        public HttpResponseMessage<T> Exchange<T>(string url, HttpMethod method, HttpEntity requestEntity, IDictionary<string, object> uriVariables) where T : class
        {
            // The requestEntity argument is ignored, so no body or headers are sent, unlike
            // Spring.NET's Exchange, which writes the entity to the request.
            return Execute<T>(Expand(url, uriVariables), method);
        }

        /// <summary>
        /// Each {name} is replaced by its variable as plain text; a name without a variable throws.
        /// </summary>
        private static string Expand(string url, IDictionary<string, object> uriVariables)
        {
            return Regex.Replace(url, @"\{([^{}]+)\}", m =>
            {
                if (!uriVariables.TryGetValue(m.Groups[1].Value, out var value))
                {
                    throw new ArgumentException("No value given for URI variable '" + m.Groups[1].Value + "'");
                }
                return Convert.ToString(value);
            });
        }

        private HttpResponseMessage<T> Execute<T>(string url, HttpMethod method) where T : class
        {
            var uri = new Uri(url);
            // RequestFactory does not create the request here and is read only for its Timeout,
            // when it is a WebClientHttpRequestFactory. Spring.NET's RestTemplate creates every
            // request through RequestFactory.
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method.ToString();
            var factory = RequestFactory as WebClientHttpRequestFactory;
            if (factory != null)
            {
                request.Timeout = factory.Timeout;
                request.ReadWriteTimeout = factory.Timeout;
            }
            if (method == HttpMethod.POST)
            {
                request.ContentLength = 0;
            }

            HttpWebResponse webResponse;
            try
            {
                webResponse = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                webResponse = (HttpWebResponse)ex.Response;
            }

            var response = new Response();
            byte[] body;
            using (webResponse)
            {
                response.StatusCode = webResponse.StatusCode;
                response.StatusDescription = webResponse.StatusDescription;
                foreach (string name in webResponse.Headers.AllKeys)
                {
                    response.Headers[name] = webResponse.Headers[name];
                }
                using (var stream = webResponse.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
            }
            response.Body = new MemoryStream(body);

            if (ErrorHandler != null && ErrorHandler.HasError(uri, method, response))
            {
                ErrorHandler.HandleError(uri, method, response);
            }

            var contentType = response.Headers["Content-Type"];
            var converter = MessageConverters.FirstOrDefault(c => c.CanRead(typeof(T), contentType));
            if (converter == null)
            {
                throw new InvalidOperationException(string.Format("Could not extract response: no suitable converter found for response type '{0}' and content type '{1}'", typeof(T).Name, contentType));
            }
            return new HttpResponseMessage<T>((T)converter.Read(typeof(T), body), response.Headers, response.StatusCode, response.StatusDescription);
        }
    }
}
