// Stand-in for the Spring.Rest client library (Spring.NET REST), which no package registry here
// serves. It holds only the Spring.Http types and members that this project calls, does real HTTP
// through HttpWebRequest and reads JSON with Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Spring.Http
{
    public class HttpMethod
    {
        public static readonly HttpMethod GET = new HttpMethod("GET");
        public static readonly HttpMethod POST = new HttpMethod("POST");

        private readonly string method;

        private HttpMethod(string method)
        {
            this.method = method;
        }

        public override string ToString()
        {
            return method;
        }
    }

    /// <summary>
    /// Header names are matched without regard to case.
    /// </summary>
    public class HttpHeaders
    {
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string name]
        {
            get { return headers.TryGetValue(name, out var value) ? value : null; }
            set { headers[name] = value; }
        }
    }

    /// <summary>
    /// A request with no body and no extra headers.
    /// </summary>
    public class HttpEntity
    {
        public HttpHeaders Headers { get; } = new HttpHeaders();
    }

    public class HttpResponseMessage<T> where T : class
    {
        public HttpResponseMessage(T body, HttpHeaders headers, HttpStatusCode statusCode, string statusDescription)
        {
            Body = body;
            Headers = headers;
            StatusCode = statusCode;
            StatusDescription = statusDescription;
        }

        public T Body { get; }
        public HttpHeaders Headers { get; }
        public HttpStatusCode StatusCode { get; }
        public string StatusDescription { get; }
    }
}

namespace Spring.Http.Client
{
    public interface IClientHttpResponse
    {
        HttpHeaders Headers { get; }
        HttpStatusCode StatusCode { get; }
        string StatusDescription { get; }
        Stream Body { get; }
    }

    public interface IClientHttpRequestFactory
    {
    }

    public class WebClientHttpRequestFactory : IClientHttpRequestFactory
    {
        /// <summary>
        /// Request timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 100 * 1000;
    }
}

namespace Spring.Http.Converters
{
    public interface IHttpMessageConverter
    {
        bool CanRead(Type type, string contentType);
        object Read(Type type, byte[] body);
    }

    public class ByteArrayHttpMessageConverter : IHttpMessageConverter
    {
        public bool CanRead(Type type, string contentType)
        {
            return type == typeof(byte[]);
        }

        public object Read(Type type, byte[] body)
        {
            return body;
        }
    }

    public class StringHttpMessageConverter : IHttpMessageConverter
    {
        public bool CanRead(Type type, string contentType)
        {
            return type == typeof(string);
        }

        public object Read(Type type, byte[] body)
        {
            return Encoding.UTF8.GetString(body);
        }
    }
}

namespace Spring.Http.Converters.Json
{
    /// <summary>
    /// Reads an application/json body into any type with Newtonsoft.Json.
    /// </summary>
    public class NJsonHttpMessageConverter : IHttpMessageConverter
    {
        public bool CanRead(Type type, string contentType)
        {
            return contentType != null && contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public object Read(Type type, byte[] body)
        {
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(body), type);
        }
    }
}
