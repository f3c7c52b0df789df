// Stand-in for the product's web server, which no machine here has. It answers the
// ServeFile.aspx actions, the Files/RPAT files and MakeToken.aspx that the desktop client calls,
// from a data folder:
//   versions.txt, RPATSetup.exe                      the update files
//   token.txt                                        the token MakeToken.aspx shows in its page
//   tokens/<token>/status.txt                        getstudystatus answer (text)
//   tokens/<token>/iparm.json, uparm.json            initialization and upload parameters
//   tokens/<token>/patient.xml, smallpatient.xml     patient files
//   tokens/<token>/files/<name>                      files for getfile
//   tokens/<token>/refuse_upload                     when present, putfile is refused with its text
//   tokens/<token>/unauthorized                      when present, the viewer calls answer as unauthorized
//   tokens/<token>/fail_<action>                     when present, that action answers with a server error
//   results/<resultId>/study.zip, events/<night>.zpt the viewer's study and latest event files
// What the client sends is kept under received/: requests.log (one line per request) and, per
// token, the uploaded study files and event files.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudPatServer
{
    /// <summary>
    /// Start runs the listener's accept loop on a background thread, and each request goes to
    /// Handle, which logs it, routes it first by path and then by the _act query value, and answers
    /// through Send, which sets status, type and length and closes the response. A fail_ marker
    /// file is checked before the unauthorized one, so a failing action answers 500 even for an
    /// unauthorized token. A missing file or unknown action still answers HTTP 200, with
    /// SendResult's JSON carrying ReturnCode 1. SaveUpload keeps the bytes between the first blank
    /// line of the body and the next boundary, and the shared uploads counter is raised with
    /// Interlocked so concurrent uploads get distinct names. Stop closes the listener, and the
    /// exception the pending GetContext then throws is swallowed because the listener is no longer
    /// listening.
    /// </summary>
    public class CloudPatServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private int uploads;

        public CloudPatServer(string address, string dataFolder)
        {
            this.dataFolder = dataFolder;
            listener.Prefixes.Add(address);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Handle(listener.GetContext());
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var query = request.QueryString;
            var token = query["_tok"] ?? query["token"] ?? "";
            var tokenFolder = Path.Combine(dataFolder, "tokens", token);
            var received = Path.Combine(dataFolder, "received", token);
            Directory.CreateDirectory(received);
            lock (this)
            {
                File.AppendAllText(Path.Combine(dataFolder, "received", "requests.log"), request.HttpMethod + " " + request.Url.PathAndQuery + Environment.NewLine);
            }

            var path = request.Url.AbsolutePath;
            if (path == "/Files/RPAT/versions.txt")
            {
                SendFile(context, Path.Combine(dataFolder, "versions.txt"), "text/plain");
                return;
            }
            if (path == "/files/RPAT/RPATSetup.exe")
            {
                SendFile(context, Path.Combine(dataFolder, "RPATSetup.exe"), "application/octet-stream");
                return;
            }
            if (path == "/MakeToken.aspx")
            {
                var made = Path.Combine(dataFolder, "token.txt");
                if (File.Exists(made))
                {
                    Send(context, 200, "text/html", Encoding.UTF8.GetBytes("<html><body><table><tr><td class=\"WAFFormContentTD\">" + File.ReadAllText(made).Trim() + "</td></tr></table></body></html>"));
                }
                else
                {
                    SendFile(context, made, "text/html");
                }
                return;
            }
            if (path != "/ServeFile.aspx")
            {
                Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                return;
            }

            if (File.Exists(Path.Combine(tokenFolder, "fail_" + query["_act"])))
            {
                Send(context, 500, "text/plain", Encoding.UTF8.GetBytes("Server error"));
                return;
            }
            var unauthorized = File.Exists(Path.Combine(tokenFolder, "unauthorized"));
            var resultFolder = Path.Combine(dataFolder, "results", query["_pky"] ?? query["resultId"] ?? "");
            switch (query["_act"])
            {
                case "getstudystatus":
                    var status = Path.Combine(tokenFolder, "status.txt");
                    Send(context, 200, "text/plain", File.Exists(status) ? File.ReadAllBytes(status) : new byte[0]);
                    break;
                case "iparm":
                    SendJsonFile(context, Path.Combine(tokenFolder, "iparm.json"));
                    break;
                case "uparm":
                    SendJsonFile(context, Path.Combine(tokenFolder, "uparm.json"));
                    break;
                case "getpatientinfofile":
                    SendFile(context, Path.Combine(tokenFolder, "patient.xml"), "text/xml");
                    break;
                case "getsmallpatientinfofile":
                    SendFile(context, Path.Combine(tokenFolder, "smallpatient.xml"), "text/xml");
                    break;
                case "getfile":
                    SendFile(context, Path.Combine(tokenFolder, "files", Path.GetFileName(query["_con"] ?? "")), "application/octet-stream");
                    break;
                case "putfile":
                    var refusal = Path.Combine(tokenFolder, "refuse_upload");
                    if (File.Exists(refusal))
                    {
                        SendResult(context, 1, File.ReadAllText(refusal).Trim());
                        break;
                    }
                    SaveUpload(request, Path.Combine(received, "upload_" + Interlocked.Increment(ref uploads) + "_" + query["_sn"] + ".zip"));
                    SendResult(context, 0, "");
                    break;
                case "getanalyzerfilesbyresultid":
                    if (unauthorized)
                    {
                        Send(context, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"));
                        break;
                    }
                    SendFile(context, Path.Combine(resultFolder, "study.zip"), "application/octet-stream");
                    break;
                case "getlatesteventfile":
                    if (unauthorized)
                    {
                        Send(context, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"));
                        break;
                    }
                    var eventFile = Path.Combine(resultFolder, "events", query["night"] + ".zpt");
                    Send(context, 200, "application/octet-stream", File.Exists(eventFile) ? File.ReadAllBytes(eventFile) : new byte[0]);
                    break;
                case "putmanualeventsfile":
                    if (unauthorized)
                    {
                        SendResult(context, 2, "Unauthorized");
                        break;
                    }
                    SaveUpload(request, Path.Combine(received, "event_" + query["resultId"] + "_night" + query["night"] + ".zpt"));
                    SendResult(context, 0, "");
                    break;
                case "generatenewreport":
                    if (unauthorized)
                    {
                        Send(context, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"));
                        break;
                    }
                    SendResult(context, 0, "");
                    break;
                case "initmidstatus":
                case "uplmidstatus":
                case "viewmidstatus":
                case "initcp":
                case "initerr":
                case "uperr":
                    SendResult(context, 0, "");
                    break;
                default:
                    SendResult(context, 1, "Unknown action");
                    break;
            }
        }

        /// <summary>
        /// Keeps the first file part of a multipart/form-data body.
        /// </summary>
        private static void SaveUpload(HttpListenerRequest request, string path)
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            var boundary = Encoding.ASCII.GetBytes("\r\n--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9));
            var start = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0) + 4;
            var end = IndexOf(body, boundary, start);
            var content = new byte[end - start];
            Array.Copy(body, start, content, 0, content.Length);
            File.WriteAllBytes(path, content);
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void SendFile(HttpListenerContext context, string path, string contentType)
        {
            if (File.Exists(path))
            {
                Send(context, 200, contentType, File.ReadAllBytes(path));
            }
            else
            {
                SendResult(context, 1, "File not found: " + Path.GetFileName(path));
            }
        }

        private static void SendJsonFile(HttpListenerContext context, string path)
        {
            if (File.Exists(path))
            {
                Send(context, 200, "application/json", File.ReadAllBytes(path));
            }
            else
            {
                SendResult(context, 1, "Unknown token");
            }
        }

        private static void SendResult(HttpListenerContext context, int returnCode, string description)
        {
            var json = "{\"ReturnCode\":" + returnCode + ",\"ErrorCode\":0,\"ErrorDescription\":\"" + description.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            Send(context, 200, "application/json", Encoding.UTF8.GetBytes(json));
        }

        private static void Send(HttpListenerContext context, int statusCode, string contentType, byte[] body)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
