/*
 * Static helpers that call one deployment server over HTTP. The protocol and host come from
 * Constants and are held in static fields that every method uses, except that
 * UpdateIntermittentStatusForHost takes its host from the caller. Most methods build a new
 * Spring.Rest RestTemplate for each call and expand named variables into a ServeFile.aspx query
 * whose _act value picks the server operation. The reply body is read as JSON into an object or as
 * raw bytes. Server errors travel as HttpErrorResult stored under Data["errorResult"] on an
 * exception. RestErrorHandler raises it for JSON replies, and the two upload methods raise it
 * themselves. Failure handling differs by method: some rethrow, some return an empty string or
 * array, and some report unauthorized through an out flag.
 */
using Dradelor.CloudPAT.Utils;
using Newtonsoft.Json;
using Spring.Http;
using Spring.Http.Client;
using Spring.Http.Converters;
using Spring.Http.Converters.Json;
using Spring.Rest.Client;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Linq;
 

namespace Dradelor.Utils
{
    public class IntegrationManager
    {
        /// <summary>
        /// Static initializers run once, so these keep the Constants values read when the type is
        /// first used.
        /// </summary>
        private static string deploymentServer = Constants.ServerUrl;
        private static string deploymentProtocol = Constants.Protocol;

        /// <summary>
        /// Requests MakeToken.aspx as text and cuts the token out of the HTML: the text between the
        /// first &lt;td class="WAFFormContentTD"&gt; and the following &lt;/td&gt;. An empty page,
        /// or a page without that marker, returns an empty string.
        /// </summary>
        public static string RetrieveToken()
    {
            string token = string.Empty;
            int startindex = 0;
            int endindex = 0;

            //initialize the rest template object
            RestTemplate restTemplate = new RestTemplate();

            //set message converters.
            restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

            //send url request to reset service
            string url = string.Format("{0}://{1}/MakeToken.aspx", deploymentProtocol, deploymentServer);
            string result = restTemplate.GetForObject<string>(url);

            if (!string.IsNullOrEmpty(result))
        {
                startindex = result.IndexOf("<td class=\"WAFFormContentTD\">");
                // IndexOf returns -1 when the marker is absent, and this test also treats a match
                // at index 0 as absent. Example: marker at 100 and </td> at 140 gives
                // Substring(129, 11). The 29 is the marker's length, so only the cell text is
                // kept.
                if (startindex > 0)
            {
                    endindex = result.IndexOf("</td>", startindex);
                    //Extract the token from the HTM string.
                    token = result.Substring(startindex + 29, endindex - startindex - 29);
            }
        }
            return token;
    }

        /// <summary>
        /// Fetches the input parameters for a token (_act=iparm) and maps the JSON body onto
        /// InputParameters. An empty token throws before any request is made, and other errors
        /// reach the caller unchanged.
        /// </summary>
        public static InputParameters RetrieveInputParams(string token)
    {
            try
        {
                if (string.IsNullOrEmpty(token))
                {
                    throw new Exception("Token was not supplied for input parameters retrieval service");
                }

                RestTemplate restTemplate = new RestTemplate();
                //set message converters.
                restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

                // Spring.Rest fills each {name} placeholder in the URL template from these
                // entries, so every key must match a placeholder name exactly.
                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);

                InputParameters result = restTemplate.GetForObject<InputParameters>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=iparm&_tok={token}", uriVariables);
                return result;
        }
            catch
        {
                throw;
        }
    }

        /// <summary>
        /// versions.txt holds the latest version, optionally followed by "|" and a comma-separated
        /// list of compatible versions. This method returns the text before the first "|". Example:
        /// "A|B,C" gives "A", and "A" alone gives "A". An unreadable file gives "".
        /// </summary>
        public static string GetLatestUiVersion()
    {
            var uiVersionsString = GetUiVersionsString();
            if (string.IsNullOrEmpty(uiVersionsString))
            {
                return "";
            }

            if (uiVersionsString.Contains("|"))
                return uiVersionsString.Split('|')[0];
                
            return uiVersionsString;
        }

        /// <summary>
        /// Example: "A|B,C" gives ["B", "C"]. Text without "|", or a file that cannot be read,
        /// gives an empty array. Only the segment after the first "|" is read, so any later "|"
        /// segments are ignored.
        /// </summary>
        public static string[] GetCompatibleUiVersions()
        {
            var uiVersionsString = GetUiVersionsString();
            if (string.IsNullOrEmpty(uiVersionsString))
            {
                return new string[] { };
            }

            if (uiVersionsString.Contains("|"))
                return uiVersionsString.Split('|')[1].Split(',');

            return new string[] { };
        }

        /// <summary>
        /// Reads Files/RPAT/versions.txt with a plain WebRequest and trims it. Any exception,
        /// including the WebException that GetResponse throws for an HTTP error status, becomes an
        /// empty string, which both callers treat as no data.
        /// </summary>
        private static string GetUiVersionsString()
    {
            try
            {
                WebRequest req = WebRequest.Create(string.Format("{0}://{1}/Files/RPAT/versions.txt", deploymentProtocol, deploymentServer));

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (Stream stream = resp.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            string result = sr.ReadToEnd();
                            return result?.Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
    }

        /// <summary>
        /// Returns the server's trimmed study status text. Only the actions "initialize" and
        /// "upload" are sent. Any other action, or an empty token, returns "" without a request,
        /// and any failure during the request also returns "".
        /// </summary>
        public static string GetStudyStatus(string token, string action)
        {
            string result = "";

            if ((string.IsNullOrEmpty(token)) || ((action != "initialize") && (action != "upload")))
        {
                return result;
            }

            try
        {
                WebRequest req = WebRequest.Create(string.Format("{0}://{1}/ServeFile.aspx?_act=getstudystatus&token={2}&studyAction={3}", deploymentProtocol, deploymentServer, token, action));

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (Stream stream = resp.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                            string msg = sr.ReadToEnd();
                            result = msg?.Trim();
                        }
                    }
                }

                return result;
        }
            catch (Exception)
        {
                return string.Empty;
            }
        }

        /// <summary>
        /// Downloads a named file for a token (_act=getfile, _con=name) as raw bytes. With
        /// RestErrorHandler installed, a JSON reply that has a body is raised as an exception
        /// carrying errorResult in Data. The catch rethrows it unchanged, so callers can still read
        /// that entry.
        /// </summary>
        public static byte[] DownloadFile(string token, string sourceFileName)
    {
            try
        {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //Sets a custom error handler for all errors returned by the REST service.
                restTemplate.ErrorHandler = new RestErrorHandler();

                //set message converters
                restTemplate.MessageConverters.Add(new ByteArrayHttpMessageConverter());

                //Execute rest template
                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("sourceFileName", sourceFileName);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);
              
                HttpResponseMessage<byte[]> responseByteArray = restTemplate.Exchange<byte[]>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=getfile&_tok={token}&_con={sourceFileName}", HttpMethod.GET, new HttpEntity(), uriVariables);
                return responseByteArray.Body;
        }
            catch (Exception ex)
        {
                if (ex.Data.Count > 0)
                {
                    HttpErrorResult errorResult = (HttpErrorResult)ex.Data["errorResult"];
                }

                throw;
            }
        }

        //This method returns the patient xml file as a byte-array.
        //Either a token or a patientId must be supplied.
        public static byte[] DownloadPatientInfoXmlFile(string token = "", string patientId = "")
    {
            // Both values go into the query even when one is empty, so the missing one is sent as
            // an empty parameter value.
            if (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(patientId))
        {
                throw new ArgumentException("token or patientId are required");
        }

            try
            {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //Sets a custom error handler for all errors returned by the REST service.
                restTemplate.ErrorHandler = new RestErrorHandler();

                //set message converters
                restTemplate.MessageConverters.Add(new ByteArrayHttpMessageConverter());

                //Execute rest template
                var urlTemplateString = "{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=getpatientinfofile&token={token}&patientId={patientId}";
                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("patientId", patientId);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);
      
                HttpResponseMessage<byte[]> responseByteArray = restTemplate.Exchange<byte[]>(urlTemplateString, HttpMethod.GET, new HttpEntity(), uriVariables);

                return responseByteArray.Body;
        }
            catch (Exception)
        {
                // Rethrows as is, keeping any errorResult that RestErrorHandler attached.
                throw;
            }
        }
  
        //This method returns a small patient xml file as a byte-array.
        //Either a token or a patientId must be supplied.
        public static byte[] DownloadSmallPatientInfoXmlFile(string token = "", string patientId = "")
        {
            // Same request and rules as DownloadPatientInfoXmlFile. Only the _act value,
            // getsmallpatientinfofile, differs.
            if (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(patientId))
            {
                throw new ArgumentException("token or patientId are required");
            }

            try
            {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //Sets a custom error handler for all errors returned by the REST service.
                restTemplate.ErrorHandler = new RestErrorHandler();

                //set message converters
                restTemplate.MessageConverters.Add(new ByteArrayHttpMessageConverter());

                //Execute rest template
                var urlTemplateString = "{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=getsmallpatientinfofile&token={token}&patientId={patientId}";
                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("patientId", patientId);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);

                HttpResponseMessage<byte[]> responseByteArray = restTemplate.Exchange<byte[]>(urlTemplateString, HttpMethod.GET, new HttpEntity(), uriVariables);
                return responseByteArray.Body;
        }
            catch (Exception)
        {
                throw;
        }
    }

        /// <summary>
        /// Returns the server's error description, or "" on success. Exceptions are swallowed: a
        /// failure that carries no errorResult gives its message, or "" when the server answered
        /// unauthorized.
        /// </summary>
        public static string GenerateNewReport(string resultId, string loginId, string token, out bool isUnauthorized)
        {
            var response = string.Empty;
                isUnauthorized = false;
                try
                {
                    //initialize the rest template object
                    RestTemplate restTemplate = new RestTemplate();

                    //Sets a custom error handler for all errors returned by the REST service.
                    restTemplate.ErrorHandler = new RestErrorHandler();

                     //set message converters
                    restTemplate.MessageConverters.Add(new ByteArrayHttpMessageConverter());

                    //Execute rest template
                    var urlTemplateString = "{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=generatenewreport&_pky={resultId}&_login={loginId}&_tok={token}";
                    IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                    uriVariables.Add("resultId", resultId);
                    uriVariables.Add("token", token);
                    uriVariables.Add("loginId", loginId);
                    uriVariables.Add("deploymentProtocol", deploymentProtocol);
                    uriVariables.Add("deploymentServer", deploymentServer);

                    // RestErrorHandler claims every JSON reply and throws whenever its body is not
                    // empty. A JSON HttpErrorResult with a body therefore reaches the catch below,
                    // not this line, and the status and ReturnCode checks after it apply to other
                    // replies.
                    HttpResponseMessage<HttpErrorResult> responseResult = restTemplate.Exchange<HttpErrorResult>(urlTemplateString, HttpMethod.GET, new HttpEntity(), uriVariables);

                    if (responseResult.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        isUnauthorized = true;
                    }

                    if (responseResult.Body.ReturnCode != 0)
                    {
                        response = responseResult.Body.ErrorDescription;
                    }
                }
            catch (Exception ex)
        {
                    // Only exceptions raised by RestErrorHandler carry errorResult, so their
                    // description is used. Other failures give their message.
                    if (ex.Data.Count > 0)
                    {
                        HttpErrorResult errorResult = (HttpErrorResult)ex.Data["errorResult"];

                        // A ReturnCode of 0 leaves response empty, which the caller reads as
                        // success.
                        if (errorResult.ReturnCode != 0)
                        {
                            response = errorResult.ErrorDescription;
                        }
                    }
                    else if (!isUnauthorized)
                    {
                        response = ex.Message;
                    }
                }
            return response;
        }
            
        /// <summary>
        /// Downloads the analyzer files for a result (_act=getanalyzerfilesbyresultid) as bytes.
        /// Every failure, including server errors raised by RestErrorHandler, returns an empty
        /// array, so callers can tell failure from data only by length. isUnauthorized is set only
        /// when a reply that reaches this code has status 401.
        /// </summary>
        public static byte[] GetAnalyzerZzpByResult(string resultId, string token, out bool isUnauthorized)
        {
            isUnauthorized = false;
            try
            {
            //initialize the rest template object
            RestTemplate restTemplate = new RestTemplate();

                //Sets a custom error handler for all errors returned by the REST service.
                restTemplate.ErrorHandler = new RestErrorHandler();

            //set message converters
            restTemplate.MessageConverters.Add(new ByteArrayHttpMessageConverter());

                //Set timeout to 15 minutes.
                ((WebClientHttpRequestFactory)restTemplate.RequestFactory).Timeout = 15 * 60 * 1000;

            //Execute rest template
            var urlTemplateString = "{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=getanalyzerfilesbyresultid&_pky={resultId}&_tok={token}";
            IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
            uriVariables.Add("resultId", resultId);
            uriVariables.Add("token", token);
            uriVariables.Add("deploymentProtocol", deploymentProtocol);
            uriVariables.Add("deploymentServer", deploymentServer);

            HttpResponseMessage<byte[]> responseByteArray = restTemplate.Exchange<byte[]>(urlTemplateString, HttpMethod.GET, new HttpEntity(), uriVariables);

            if (responseByteArray.StatusCode == HttpStatusCode.Unauthorized)
            {
                isUnauthorized = true;
                return new byte[0];
            }

            return responseByteArray.Body;
        }
            catch (Exception)
        {
                return new byte[0];
    }
        }
        
        /// <summary>
        /// Downloads the latest event file for a result and night number (_act=getlatesteventfile).
        /// Failure handling is the same as GetAnalyzerZzpByResult, but no timeout is set here, so
        /// the factory's default applies.
        /// </summary>
        public static byte[] GetLatestEventZptFile(string resultId,int night, string token, out bool isUnauthorized)
        {
            isUnauthorized = false;

            try
            {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //Sets a custom error handler for all errors returned by the REST service.
                restTemplate.ErrorHandler = new RestErrorHandler();

                //set message converters
                restTemplate.MessageConverters.Add(new ByteArrayHttpMessageConverter());

                //Execute rest template
                var urlTemplateString = "{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=getlatesteventfile&resultId={resultId}&night={night}&_tok={token}";
                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("resultId", resultId);
                uriVariables.Add("token", token);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);
                uriVariables.Add("night", night);

                HttpResponseMessage<byte[]> responseByteArray = restTemplate.Exchange<byte[]>(urlTemplateString, HttpMethod.GET, new HttpEntity(), uriVariables);

                if (responseByteArray.StatusCode == HttpStatusCode.Unauthorized)
                {
                    isUnauthorized = true;
                    return new byte[0];
                }

                return responseByteArray.Body;
        }

            catch (Exception)
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Fetches the installer from the fixed path files/RPAT/RPATSetup.exe without a token. Any
        /// failure yields an empty array instead of an exception.
        /// </summary>
        public static byte[] InstallerDownload()
        {
            try
            {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //Sets a custom error handler for all errors returned by the REST service.
                restTemplate.ErrorHandler = new RestErrorHandler();

                //set message converters
                restTemplate.MessageConverters.Add(new ByteArrayHttpMessageConverter());

                //Execute rest template
                var urlTemplateString = "{deploymentProtocol}://{deploymentServer}/files/RPAT/RPATSetup.exe";
                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);
                
                HttpResponseMessage<byte[]> responseByteArray = restTemplate.Exchange<byte[]>(urlTemplateString, HttpMethod.GET, new HttpEntity(), uriVariables);
                return responseByteArray.Body;
        }
            catch (Exception)
        {
                return new byte[0];
            }
        }

        /// <summary>
        /// Reports a status under the caller's action as the _act value, adds the product version
        /// from Constants, and returns the server's HttpErrorResult. RestErrorHandler is not
        /// installed, so HTTP errors surface as the template's own exceptions and propagate to the
        /// caller.
        /// </summary>
        public static HttpErrorResult UpdateIntermittentStatus(string token, string Status, string action)
        {
            try
        {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();
                
                //set message converters
                restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("status", Status);
                uriVariables.Add("action", action);
                uriVariables.Add("productVersion", Constants.ProductVersion);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);

                HttpErrorResult result = restTemplate.GetForObject<HttpErrorResult>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act={action}&_tok={token}&_status={status}&_pv={productVersion}", uriVariables);
                return result;
        }

            catch
        {
                throw;
            }
        }

        /// <summary>
        /// Identical to UpdateIntermittentStatus, except that the caller's host replaces the
        /// configured server. The protocol still comes from the static field.
        /// </summary>
        public static HttpErrorResult UpdateIntermittentStatusForHost(string token, string Status, string action,string host)
        {
            try
            {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //set message converters
                restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("status", Status);
                uriVariables.Add("action", action);
                uriVariables.Add("productVersion", Constants.ProductVersion);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", host);

                HttpErrorResult result = restTemplate.GetForObject<HttpErrorResult>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act={action}&_tok={token}&_status={status}&_pv={productVersion}", uriVariables);
                return result;
            }

            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sends the return code, drive and log from outputParams, plus the serial number, under
        /// _act=initcp. FilesList and the error fields of OutputParameters are not sent.
        /// </summary>
        public static HttpErrorResult SendOutputParameters(string token, OutputParameters outputParams,string serialNumber)
        {
            try
        {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();
                
                //set message converters
                restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("returnCode", outputParams.ReturnCode);
                uriVariables.Add("drive", outputParams.Drive);
                uriVariables.Add("log", outputParams.Log);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);
                uriVariables.Add("sn", serialNumber);

                HttpErrorResult result = restTemplate.GetForObject<HttpErrorResult>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=initcp&_tok={token}&_rc={returnCode}&_dr={drive}&_lg={log}&_sn={sn}", uriVariables);
                return result;
        }

            catch
        {
                throw;
            }
        }

        /// <summary>
        /// Reports an upload failure (_act=uperr) with the same three fields but no serial number.
        /// UploadFile calls it from its catch.
        /// </summary>
        public static HttpErrorResult SendUploadFailureStatus(string token, OutputParameters outputParams)
        {
            try
            {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //set message converters
                restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("returnCode", outputParams.ReturnCode);
                uriVariables.Add("drive", outputParams.Drive);
                uriVariables.Add("log", outputParams.Log);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);
            
                HttpErrorResult result = restTemplate.GetForObject<HttpErrorResult>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=uperr&_tok={token}&_rc={returnCode}&_dr={drive}&_lg={log}", uriVariables);
                return result;
            }

            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Reports a failure under the caller's action. An empty action returns a local
        /// HttpErrorResult without making a request. Its ReturnCode keeps the default 0, so only
        /// ErrorDescription shows that nothing was sent.
        /// </summary>
        public static HttpErrorResult SendFailureStatus(string token, string action, OutputParameters outputParams)
    {
            if(string.IsNullOrEmpty(action)) {
                return new HttpErrorResult() { ErrorDescription = "Can't update status. Action is empty." };
            }

            try
        {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();
                
                //set message converters
                restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("returnCode", outputParams.ReturnCode);
                uriVariables.Add("drive", outputParams.Drive);
                uriVariables.Add("log", outputParams.Log);
                uriVariables.Add("action", action);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);
            
                HttpErrorResult result = restTemplate.GetForObject<HttpErrorResult>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act={action}&_tok={token}&_rc={returnCode}&_dr={drive}&_lg={log}", uriVariables);
                return result;
            }

                catch
            {
                    throw;
                }
        }
        
        /// <summary>
        /// Fetches upload parameters for a token (_act=uparm) and maps the JSON body onto
        /// UploadParameters. Unlike RetrieveInputParams, there is no empty-token check, so an empty
        /// token is sent as is.
        /// </summary>
        public static UploadParameters RetrieveUploadParams(string token)
        {
            try
            {
                //initialize the rest template object
                RestTemplate restTemplate = new RestTemplate();

                //set message converters
                restTemplate.MessageConverters.Add(new NJsonHttpMessageConverter());

                IDictionary<string, object> uriVariables = new Dictionary<string, object>(1);
                uriVariables.Add("token", token);
                uriVariables.Add("deploymentProtocol", deploymentProtocol);
                uriVariables.Add("deploymentServer", deploymentServer);

                UploadParameters result = restTemplate.GetForObject<UploadParameters>("{deploymentProtocol}://{deploymentServer}/ServeFile.aspx?_act=uparm&_tok={token}", uriVariables);
        return result;
    }

            catch
    {
                throw;
    }
        }

        /// <summary>
        /// Posts a study stream as a hand-built multipart/form-data body (_act=putfile) and reads a
        /// JSON HttpErrorResult back. The body is CRLF, --boundary, CRLF, the part header, the file
        /// bytes, CRLF, --boundary--, CRLF. Any failure, including a nonzero ReturnCode, first
        /// reports uperr with ReturnCode 1 and then rethrows.
        /// </summary>
        public static void UploadFile(string token, Stream fileToUpload,string serialNumber)
        {
            try
                {
                // The boundary is the current tick count in hex after a run of dashes, so calls
                // made at different ticks get different boundaries.
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

                // The drive E and the log text "Integration Tests" are fixed in the query and are
                // not taken from the caller.
                string url = string.Format("{0}://{1}/ServeFile.aspx?_act=putfile&_tok={2}&_dr=E&_lg=Integration Tests&_sn={3}", deploymentProtocol, deploymentServer, token,serialNumber);

                var wr = (HttpWebRequest)WebRequest.Create(url);

                wr.ContentType = "multipart/form-data; boundary=" + boundary;
                wr.Method = "POST";
                wr.KeepAlive = true;
                // Timeout (20 min = 1200000 ms) bounds getting the request stream and the
                // response. ReadWriteTimeout (3 min = 180000 ms) bounds each read or write on
                // those streams.
                wr.Timeout = 20 * 60 * 1000;
                wr.ReadWriteTimeout = 3 * 60 * 1000;
                wr.KeepAlive = true;

                Stream rs = wr.GetRequestStream();

                rs.Write(boundarybytes, 0, boundarybytes.Length);

                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

                string header = string.Format(headerTemplate, "file", "UploadStudy", "application/octet-stream");
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                rs.Write(headerbytes, 0, headerbytes.Length);


                // Copies in 128 KiB (131072-byte) chunks, so a large file is never held whole in
                // memory.
                byte[] buffer = new byte[128 * 1024];
                int bytesRead = 0;
                // Rewinds so the whole stream is sent even if the caller left it at its end.
                // Reading Length requires a stream that supports seeking.
                if (fileToUpload.Length > 0)
                    fileToUpload.Position = 0;

                while ((bytesRead = fileToUpload.Read(buffer, 0, buffer.Length)) != 0)
                {
                    rs.Write(buffer, 0, bytesRead);
                }

                // The caller's stream is closed here, so the caller must not use it after a
                // successful copy.
                fileToUpload.Close();

                byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                rs.Write(trailer, 0, trailer.Length);
                rs.Close();

                WebResponse wresp = wr.GetResponse();

                StreamReader sr = new StreamReader(((HttpWebResponse)wresp).GetResponseStream());
                var errResult = JsonConvert.DeserializeObject<HttpErrorResult>(sr.ReadToEnd());
                // Frees the connection for the next request.
                wresp.Close();
                // A nonzero ReturnCode is raised in the same shape RestErrorHandler uses, with the
                // result under Data["errorResult"], so callers can handle both the same way.
                if (errResult.ReturnCode != 0)
                    {
                    var x = new Exception(errResult.ErrorDescription);
                    x.Data.Add("errorResult", errResult);
                    throw x;
            }
        }
            catch 
            {
                //intentional - output parameters will be updated during the flow.
                IntegrationManager.SendUploadFailureStatus(token, new OutputParameters() { ReturnCode = 1});
                // The original exception is rethrown after the failure report.
                throw;
            }
        }

        /// <summary>
        /// Posts a user event file for a result and night (_act=putmanualeventsfile), using the
        /// same multipart layout as UploadFile but the caller's file name. A reply ReturnCode of 2
        /// sets isUnauthorized and returns normally, and any other nonzero code throws with
        /// errorResult attached. Unlike UploadFile, no failure status is sent to the server.
        /// </summary>
        public static void UploadUserEventFile(Stream fileToUpload, string resultId, string fileName,int night, string token, out bool isUnauthorized)
        {
            isUnauthorized = false;

            try
        {
                DateTime time = DateTime.Now;

                //generate random string to be used as boundary marker
                string boundary = "---------------------------" + time.Ticks.ToString("x");

                //get boundary bytes
                byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                string url = string.Format("{0}://{1}/ServeFile.aspx?_act=putmanualeventsfile&resultId={2}&night={3}&_tok={4}", deploymentProtocol, deploymentServer, resultId, night, token);
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
                wr.ContentType = "multipart/form-data; boundary=" + boundary;
                wr.Method = "POST";
                wr.KeepAlive = true;
                // Both timeouts are 30 min = 1800000 ms.
                wr.Timeout = 30 * 60 * 1000;
                wr.ReadWriteTimeout = 30 * 60 * 1000;
                wr.UserAgent = "RPAT Client";
                // With Expect100Continue off, the body is sent without first waiting for a
                // 100-Continue reply. These ServicePoint settings change the shared connection
                // entry for this host, so they also affect later requests to it. MaxIdleTime
                // closes idle connections after 2000 ms.
                wr.ServicePoint.Expect100Continue = false;
                wr.ServicePoint.MaxIdleTime = 2000;

                Stream rs = wr.GetRequestStream();

                rs.Write(boundarybytes, 0, boundarybytes.Length);

                string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

                string header = string.Format(headerTemplate, "file", fileName, "application/octet-stream");
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                rs.Write(headerbytes, 0, headerbytes.Length);

                // The buffer is the size of the whole stream, so one Read normally sends
                // everything. Example: a 5000-byte stream fills a 5000-byte buffer, and the next
                // Read returns 0. An empty stream gives a zero-length buffer, Read returns 0 at
                // once, and the part has no content.
                byte[] buffer = new byte[fileToUpload.Length];
                int bytesRead = 0;
                if (fileToUpload.Length > 0)
                {
                    fileToUpload.Position = 0;
                }

                // write file content
                while ((bytesRead = fileToUpload.Read(buffer, 0, buffer.Length)) != 0)
            {
                    rs.Write(buffer, 0, bytesRead);
            }

                // The caller's stream is closed here.
                fileToUpload.Close();
                // write footer
                byte[] trailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                rs.Write(trailer, 0, trailer.Length);
                rs.Close();

                // read response message
                WebResponse wresp = wr.GetResponse();
                StreamReader sr = new StreamReader(((HttpWebResponse)wresp).GetResponseStream());
                var errResult = JsonConvert.DeserializeObject<HttpErrorResult>(sr.ReadToEnd());
                // Frees the connection for the next request.
                wresp.Close();

                // ReturnCode 2 is mapped to isUnauthorized and reported through the out flag, not
                // as an exception.
                if (errResult.ReturnCode == 2)
                {
                    isUnauthorized = true;
                    return;
            }

                if (errResult.ReturnCode != 0)
            {
                    var x = new Exception(errResult.ErrorDescription);
                    x.Data.Add("errorResult", errResult);
                    throw x;
                }
        }
            catch
            {
                throw;
    }
        }
    }
}
