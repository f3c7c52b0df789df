// Stand-in for the outside web services that the server-side jobs call and no machine here can
// reach: the Calendly API with its OAuth token endpoint, BrasaVik AVX (AirView-style REST, JSON),
// Philips Respironics Encore Anywhere (XML), the WP1 device cloud, and the CPWS subscribers'
// endpoints. One small HTTP server (one request a connection) on the address it is given
// (127.0.0.1 only); it answers from a data folder, read at each request, and keeps what it is sent
// under received/ in that folder.
//
// received/requests.log       one line a request: method, path and query, then the body if any
//
// /oauth/token                POST form grant_type=refresh_token, refresh_token, client_id,
//                             client_secret (setting calendlyAccessTokenUrl = <address>oauth/token)
//   oauth/clients.txt         "clientId clientSecret refreshToken" a line: each client with the
//                             refresh token it was first given
//   received/oauth/<id>.txt   "refreshToken accessToken": the pair last issued. Each grant rotates
//                             both; the old refresh token is then refused (400 invalid_grant).
//
// /calendly/...               (setting calendlyBaseUrl = <address>calendly); needs "Authorization:
//                             Bearer <an access token last issued>", else 401. Errors answer
//                             {"error":{"type":..,"payload":{"message":..}}}.
//   users/me/events?min_start_time&max_start_time&order&page_size&page_number
//     calendly/events.json    [event, ...]: those whose start_time is in [min, max), ordered by
//                             start_time, in pages of page_size (1 to 100) with "pagination"
//   events/<uuid>/invitees?page_size&page_number
//     calendly/invitees/<uuid>.json  [invitee, ...]; 404 when the event has no file
//
// /brasavik/v1/...            (setting brasaVikAvxBaseURL = <address>brasavik); needs Basic
//                             credentials; answers {"Response":{"responseCode":"<code>",..}}
//   brasavik/account.txt      "user password" (else 401, code 1002001)
//   brasavik/orgs.json        [{"name":..,"id":..,"locations":[{"name":..,"id":..,"clinicalUsers":
//                             [{"name":{firstName,lastName,title},"id":..}, ...]}, ...]}, ...]:
//                             GET orgs (name and id, 1005000); GET orgs/<id>/locations (name and
//                             id; 1005000, unknown org 1005001); GET locations/<id>/clinicalUsers
//                             (1005000, unknown location 1005101)
//   brasavik/physicians.json  [{"licenseNumber":..,"id":..,"org":{name,id},"name":{..}}, ...]:
//                             GET physicians (1000000)
//   brasavik/patients/<ecn>.json  the patient as GET patients/<ecn> gives it (1003000; else
//                             1003001): ecn, org{name,id}, firstName, lastName, email, dob,
//                             setupDate, prescription{device{serialNo}, module{serialNo}}, ...,
//                             and "physicians":[id, ...] (left out there): the patient's
//                             physicians, that GET patients/<ecn>/physicianOrgs gives (1003000);
//                             GET orgs/<id>/patients[?fromDate] lists the ecns of the org's patients
//                             set up on or after fromDate (1005000; unknown org 1005001);
//                             GET patients?device_serialNo&dob finds one (searchResult{orgID,ecn})
//   brasavik/sessions/<ecn>.json  [sessionData, ...]: GET patients/<ecn>/data/sessions?noOfDays
//                             &endDate gives those whose sessionDate is in the noOfDays ending on
//                             endDate, ?receivedOn those whose receiptTime is on that day, and
//                             sessions/<date> those whose sessionDate is that day (1004000; no
//                             endDate, receivedOn or date 1001002; bad date 1001004)
//   received/brasavik/subscriptions.txt  "ecn uuid" a line: POST subscriptions/patients/<ecn>/
//                             data/sessions, answered {"UUID":..,"resource":..}
//   received/brasavik/integrators.txt    "ecn integratorId body" a line: PUT patients/<ecn>/
//                             integrators/<id>, answered {}
//
// /philips/...                (SystemValue "Philips Respironics DME Host" = <address>philips);
//                             needs the Authorization "appId:signature" and Timestamp headers, the
//                             signature being Base64 HMAC-SHA256 of hex(path + timestamp) keyed
//                             with hex(key) (hex: upper-case digits of the UTF-8 bytes), else 401
//   philips/account.txt       "appId key"
//   philips/patients.xml      <Patients><Patient><PatientGuid/><Token/><LastName/><FirstName/>
//                             <DateOfBirth/><DeviceSerialNumber/><ComplianceDetail><Date/><AHI/>
//                             ..<UsageMinutes/></ComplianceDetail>..</Patient>..</Patients>
//     PayerIntegrationExternal.v002/Patient?<fields>  the patient whose fields equal those given:
//                             PatientLocatorResponse; several 300, none 404
//     PayerIntegrationExternal.v001/Patient/<Token>/Compliance?StartDate&EndDate
//                             ComplianceResponse with the details dated in [StartDate, EndDate]
//     PatientIntegrationExternal.v002/Sync/DeviceRegistration/<guid>  DeviceRegistrationResponse
//     EncoreExternalServices.REST/v1/patients/<guid>/demographics  PatientDemographics (PatientGuid,
//                             LastName, FirstName, DateOfBirth); unknown guid 404
//     POST PatientIntegrationExternal.v002/Sync/DeviceRegistration  a DeviceRegistrationRequest of
//                             a known PatientGuid (else 404) is kept and answered with a
//                             DeviceRegistrationResponse naming DeviceSerialNumberNew
//   received/philips/registrations.txt  "guid deviceSerialNumberNew modemSerialNumberNew
//                             deactivateInDays" a line
//   philips/companies.xml     <Companies><Company><Name/><CreateUpdatePatients/><AccessKey/>
//                             <Offices><Office><OfficeName/>..<OfficeGUID/></Office></Offices>
//                             </Company></Companies>
//     PayerIntegrationExternal.v001/Company           CompanyListResponse (without the offices)
//     PayerIntegrationExternal.v001/Company/<key>/Offices  OfficeListResponse; unknown key 404
//
// /wp1/<site>/...             (SystemValue WP1BaseUrl, WP1BaseUrl2 = <address>wp1/<site>); JSON
//                             answers {"IsError":..,"Message":"<code>"}, 100 for success
//   wp1/<site>.down           when present, the site is down: every call gets a 503 page (HTML)
//   wp1/devices.txt           "sn pin" a line: the devices the cloud knows (else 96)
//   received/wp1/<sn>.json    the registration of a registered device (POST device: 100, or 98
//                             when registered; no Sn or Pin 97). The calls on a device (POST
//                             watchpat/authenticate/<sn>, device/reset/<sn>, device/link/<sn>,
//                             device/unregister/<sn>, DELETE device/<sn>) need it (else 99);
//                             link answers Credentials, unregister and remove delete it.
//
// /cpws/<name>                a subscriber's endpoint (Subscription.ChannelUrl); POST only
//   cpws/<name>               the header line it requires ("Name: value"; empty: none), else 404;
//                             a missing or other header 401
//   received/cpws/notifications.txt  "name time" a line for each notification taken
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public class OutsideServer
    {
        private readonly TcpListener listener;
        private readonly string dataFolder;
        private readonly string address;

        public OutsideServer(string address, string dataFolder)
        {
            this.address = address;
            this.dataFolder = dataFolder;
            var uri = new Uri(address);
            listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        var client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => Serve(client));
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>
        /// One request a connection: the request is read, answered, and the connection closed.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var context = Exchange.Read(stream, new Uri(address));
                    Keep("requests.log", context.HttpMethod + " " + context.PathAndQuery + (context.Body.Length > 0 ? " " + context.Body.Replace("\n", " ") : ""));
                    Handle(context);
                }
                catch (Exception ex)
                {
                    // A request that cannot be read never reaches Handle and gets no answer: the
                    // connection is simply closed. A header line without a colon is one example,
                    // since it makes Substring throw. An HTTP server would answer 400 Bad Request
                    // instead.
                    Trace.WriteLine("OutsideServer: " + ex);
                }
            }
        }

        private void Handle(Exchange context)
        {
            var path = context.Path.Substring(new Uri(address).AbsolutePath.Length).Trim('/').Split('/');
            var rest = path.Skip(1).ToArray();
            var body = context.Body;
            try
            {
                switch (path[0])
                {
                    case "oauth":
                        Token(context, body);
                        break;
                    case "calendly":
                        Calendly(context, rest);
                        break;
                    case "brasavik":
                        BrasaVik(context, rest.Skip(1).ToArray(), body);
                        break;
                    case "philips":
                        Philips(context, string.Join("/", rest));
                        break;
                    case "wp1":
                        Wp1(context, rest, body);
                        break;
                    case "cpws":
                        Cpws(context, rest.FirstOrDefault() ?? "");
                        break;
                    default:
                        Send(context, 404, "text/plain", "Not found");
                        break;
                }
            }
            catch (Exception ex)
            {
                Send(context, 500, "text/plain", ex.Message);
            }
        }

        /// <summary>
        /// A request as read from the connection, and the way to answer it.
        /// </summary>
        private class Exchange
        {
            public string HttpMethod;
            public string Path;
            public string PathAndQuery;
            public NameValueCollection QueryString;
            public readonly NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            public string Body;
            public Stream Stream;

            public static Exchange Read(Stream stream, Uri address)
            {
                var line = ReadLine(stream).Split(' ');
                var url = new Uri(address, line[1]);
                var exchange = new Exchange { Stream = stream, HttpMethod = line[0], Path = url.AbsolutePath, PathAndQuery = url.PathAndQuery, QueryString = HttpUtility.ParseQueryString(url.Query) };
                for (var header = ReadLine(stream); header.Length > 0; header = ReadLine(stream))
                {
                    exchange.Headers.Add(header.Substring(0, header.IndexOf(':')).Trim(), header.Substring(header.IndexOf(':') + 1).Trim());
                }
                // The value is compared with its exact case here, so "100-Continue" gets no
                // interim answer, although HTTP compares the Expect value without regard to case.
                if (exchange.Headers["Expect"] == "100-continue")
                {
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                // The body length comes only from Content-Length. A body sent with
                // Transfer-Encoding: chunked is therefore read as empty and its chunks are left
                // unread, unlike an HTTP/1.1 server, which must accept chunked bodies.
                var body = new byte[int.Parse(exchange.Headers["Content-Length"] ?? "0")];
                for (var read = 0; read < body.Length;)
                {
                    var count = stream.Read(body, read, body.Length - read);
                    read += count > 0 ? count : throw new EndOfStreamException();
                }
                exchange.Body = Encoding.UTF8.GetString(body);
                return exchange;
            }

            private static string ReadLine(Stream stream)
            {
                var line = new StringBuilder();
                for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
                {
                    if (b < 0)
                    {
                        throw new EndOfStreamException();
                    }
                    line.Append((char)b);
                }
                return line.ToString().TrimEnd('\r');
            }

            public static void Write(Stream stream, string text)
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        #region OAuth and Calendly

        private void Token(Exchange context, string body)
        {
            var form = HttpUtility.ParseQueryString(body);
            var client = Lines("oauth/clients.txt").FirstOrDefault(l => l[0] == form["client_id"]);
            if (client == null || client.Length < 3 || client[1] != form["client_secret"])
            {
                SendJson(context, 401, new JObject { ["error"] = "invalid_client" });
                return;
            }
            if (form["grant_type"] != "refresh_token")
            {
                SendJson(context, 400, new JObject { ["error"] = "unsupported_grant_type" });
                return;
            }
            var issued = Received("oauth/" + client[0] + ".txt");
            var current = File.Exists(issued) ? File.ReadAllText(issued).Split(' ')[0] : client[2];
            if (form["refresh_token"] != current)
            {
                SendJson(context, 400, new JObject { ["error"] = "invalid_grant" });
                return;
            }
            var refreshToken = Guid.NewGuid().ToString("N");
            var accessToken = Guid.NewGuid().ToString("N");
            File.WriteAllText(issued, refreshToken + " " + accessToken);
            SendJson(context, 200, new JObject
            {
                ["access_token"] = accessToken,
                ["refresh_token"] = refreshToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = 7200
            });
        }

        private void Calendly(Exchange context, string[] path)
        {
            var query = context.QueryString;
            var issued = Path.Combine(dataFolder, "received", "oauth");
            // Only the exact spelling "Bearer " is removed, so a header written "bearer ..." fails
            // here, although HTTP scheme names are case-insensitive.
            var bearer = (context.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            if (!Directory.Exists(issued) || !Directory.GetFiles(issued).Any(f => File.ReadAllText(f).Split(' ')[1] == bearer))
            {
                CalendlyError(context, 401, "Unauthenticated", "The access token is invalid");
                return;
            }
            int pageSize, pageNumber;
            if (!int.TryParse(query["page_size"], out pageSize) || pageSize < 1 || pageSize > 100 || !int.TryParse(query["page_number"], out pageNumber) || pageNumber < 1)
            {
                CalendlyError(context, 400, "Invalid Argument", "page_size must be 1 to 100 and page_number at least 1");
                return;
            }

            IEnumerable<JToken> items;
            if (path.Length == 3 && path[0] == "users" && path[2] == "events")
            {
                var min = DateTimeOffset.Parse(query["min_start_time"] ?? "", CultureInfo.InvariantCulture);
                var max = DateTimeOffset.Parse(query["max_start_time"] ?? "", CultureInfo.InvariantCulture);
                items = Json("calendly/events.json") ?? new JArray();
                items = items.Where(e => Date(e["start_time"]) >= min && Date(e["start_time"]) < max).OrderBy(e => Date(e["start_time"]));
                if (query["order"] == "desc")
                {
                    items = items.Reverse();
                }
            }
            else if (path.Length == 3 && path[0] == "events" && path[2] == "invitees" && Json("calendly/invitees/" + path[1] + ".json") != null)
            {
                items = Json("calendly/invitees/" + path[1] + ".json");
            }
            else
            {
                CalendlyError(context, 404, "Not Found", "The resource was not found");
                return;
            }

            var all = items.ToList();
            var pages = Math.Max(1, (all.Count + pageSize - 1) / pageSize);
            SendJson(context, 200, new JObject
            {
                ["collection"] = new JArray(all.Skip((pageNumber - 1) * pageSize).Take(pageSize)),
                ["pagination"] = new JObject
                {
                    ["current_page"] = pageNumber,
                    ["next_page"] = pageNumber < pages ? (JToken)(pageNumber + 1) : null,
                    ["prev_page"] = pageNumber > 1 ? (JToken)(pageNumber - 1) : null,
                    ["total_count"] = all.Count,
                    ["total_pages"] = pages
                }
            });
        }

        private void CalendlyError(Exchange context, int status, string type, string message)
        {
            SendJson(context, status, new JObject { ["error"] = new JObject { ["type"] = type, ["payload"] = new JObject { ["message"] = message } } });
        }

        #endregion

        #region BrasaVik AVX

        private void BrasaVik(Exchange context, string[] path, string body)
        {
            var query = context.QueryString;
            var account = Lines("brasavik/account.txt").FirstOrDefault();
            // Only the exact spelling "Basic " is removed, so "basic ..." gives 401 here, although
            // HTTP scheme names are case-insensitive.
            var credentials = (context.Headers["Authorization"] ?? "").Replace("Basic ", "");
            if (account == null || credentials != Convert.ToBase64String(Encoding.UTF8.GetBytes(account[0] + ":" + account[1])))
            {
                AvxAnswer(context, 401, "1002001", null);
                return;
            }

            var patients = Directory.Exists(Path.Combine(dataFolder, "brasavik", "patients"))
                ? Directory.GetFiles(Path.Combine(dataFolder, "brasavik", "patients"), "*.json").Select(f => JObject.Parse(File.ReadAllText(f))).ToList()
                : new List<JObject>();
            // The route with its ids as {}: orgs/{}/patients, patients/{}/integrators/{}, ...
            var route = string.Join("/", path.Select((p, i) => (i == 1 && path[0] != "subscriptions") || (i == 2 && path[0] == "subscriptions") || (i == 3 && path[2] == "integrators") ? "{}" : p));
            var patient = path.Length > 1 ? patients.FirstOrDefault(p => string.Equals((string)p["ecn"], path[path[0] == "subscriptions" ? 2 : 1], StringComparison.OrdinalIgnoreCase)) : null;
            var method = context.HttpMethod;

            var orgs = Json("brasavik/orgs.json") ?? new JArray();
            if (method == "GET" && route == "orgs")
            {
                AvxAnswer(context, 200, "1005000", new JObject { ["orgs"] = new JArray(orgs.Select(o => new JObject { ["name"] = o["name"], ["id"] = o["id"] })) });
            }
            else if (method == "GET" && route == "orgs/{}/locations")
            {
                var org = orgs.FirstOrDefault(o => (string)o["id"] == path[1]);
                AvxAnswer(context, org == null ? 404 : 200, org == null ? "1005001" : "1005000",
                    org == null ? null : new JObject { ["locations"] = new JArray((org["locations"] ?? new JArray()).Select(l => new JObject { ["name"] = l["name"], ["id"] = l["id"] })) });
            }
            else if (method == "GET" && route == "locations/{}/clinicalUsers")
            {
                var location = orgs.SelectMany(o => o["locations"] ?? new JArray()).FirstOrDefault(l => (string)l["id"] == path[1]);
                AvxAnswer(context, location == null ? 404 : 200, location == null ? "1005101" : "1005000",
                    location == null ? null : new JObject { ["clinicalUsers"] = location["clinicalUsers"] ?? new JArray() });
            }
            else if (method == "GET" && route == "physicians")
            {
                AvxAnswer(context, 200, "1000000", new JObject { ["physicians"] = Json("brasavik/physicians.json") ?? new JArray() });
            }
            else if (method == "GET" && route == "orgs/{}/patients")
            {
                if (!orgs.Any(o => (string)o["id"] == path[1]))
                {
                    AvxAnswer(context, 404, "1005001", null);
                    return;
                }
                var from = query["fromDate"] == null ? DateTimeOffset.MinValue : DateTimeOffset.Parse(query["fromDate"], CultureInfo.InvariantCulture);
                var ecns = patients.Where(p => (string)p["org"]?["id"] == path[1] && Date(p["setupDate"]) >= from).Select(p => p["ecn"]).ToList();
                AvxAnswer(context, 200, "1005000", new JObject { ["patients"] = new JArray(ecns), ["totalCount"] = ecns.Count.ToString() });
            }
            else if (method == "GET" && route == "patients" && query["device_serialNo"] != null)
            {
                var found = patients.FirstOrDefault(p => (query["device_serialNo"] == (string)p["prescription"]?["device"]?["serialNo"] || query["device_serialNo"] == (string)p["prescription"]?["module"]?["serialNo"])
                    && Date(p["dob"]).Date.ToString("yyyy-MM-dd") == query["dob"]);
                AvxAnswer(context, found == null ? 404 : 200, found == null ? "1003001" : "1003000",
                    found == null ? null : new JObject { ["searchResult"] = new JObject { ["orgID"] = found["org"]?["id"], ["ecn"] = found["ecn"] } });
            }
            else if (patient == null)
            {
                AvxAnswer(context, 404, route.StartsWith("patients/{}") || route.StartsWith("subscriptions") ? "1003001" : "1001005", null);
            }
            else if (method == "GET" && route == "patients/{}")
            {
                patient.Remove("physicians");
                AvxAnswer(context, 200, "1003000", new JObject { ["patient"] = patient });
            }
            else if (method == "GET" && route == "patients/{}/physicianOrgs")
            {
                var ids = (patient["physicians"] ?? new JArray()).Select(i => (string)i).ToList();
                AvxAnswer(context, 200, "1003000", new JObject { ["physicians"] = new JArray((Json("brasavik/physicians.json") ?? new JArray()).Where(p => ids.Contains((string)p["id"]))) });
            }
            else if (method == "GET" && route.StartsWith("patients/{}/data/sessions") && path.Length <= 5)
            {
                // One day: sessions/<sessionDate>, or ?receivedOn= (the receiptTime's day)
                var day = path.Length == 5 ? path[4] : query["receivedOn"];
                DateTime end;
                int days = 1;
                if (day == null && query["endDate"] == null)
                {
                    AvxAnswer(context, 400, "1001002", null);
                }
                else if (!DateTime.TryParseExact(day ?? query["endDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end) || (day == null && !int.TryParse(query["noOfDays"], out days)))
                {
                    AvxAnswer(context, 400, "1001004", null);
                }
                else
                {
                    var field = path.Length == 4 && day != null ? "receiptTime" : "sessionDate";
                    var sessions = (Json("brasavik/sessions/" + path[1] + ".json") ?? new JArray())
                        .Where(s => Date(s[field]).Date <= end && Date(s[field]).Date > end.AddDays(-days)).ToList();
                    var data = new JObject { ["ecn"] = patient["ecn"] };
                    if (sessions.Count > 0)
                    {
                        data["sessionData"] = new JArray(sessions);
                    }
                    AvxAnswer(context, 200, "1004000", new JObject { ["patientData"] = data });
                }
            }
            else if (method == "POST" && route == "subscriptions/patients/{}/data/sessions")
            {
                var uuid = Guid.NewGuid();
                Keep("brasavik/subscriptions.txt", path[2] + " " + uuid);
                SendJson(context, 201, new JObject { ["UUID"] = uuid, ["resource"] = string.Join("/", path.Skip(1)) });
            }
            else if (method == "PUT" && route == "patients/{}/integrators/{}")
            {
                Keep("brasavik/integrators.txt", path[1] + " " + path[3] + " " + body);
                SendJson(context, 200, new JObject());
            }
            else
            {
                AvxAnswer(context, 404, "1001005", null);
            }
        }

        private void AvxAnswer(Exchange context, int status, string code, JObject fields)
        {
            var response = fields ?? new JObject();
            response.AddFirst(new JProperty("responseCode", code));
            SendJson(context, status, new JObject { ["Response"] = response });
        }

        #endregion

        #region Philips Respironics

        private void Philips(Exchange context, string route)
        {
            var account = Lines("philips/account.txt").FirstOrDefault();
            var authorization = (context.Headers["Authorization"] ?? "").Split(new[] { ':' }, 2);
            using (var hmac = new HMACSHA256(account == null ? new byte[0] : Hex(account[1])))
            {
                if (account == null || authorization[0] != account[0] || authorization.Length < 2
                    || authorization[1] != Convert.ToBase64String(hmac.ComputeHash(Hex(context.Path + context.Headers["Timestamp"]))))
                {
                    Send(context, 401, "text/plain", "Unauthorized");
                    return;
                }
            }

            var query = context.QueryString;
            var patients = (XmlFile("philips/patients.xml")?.Elements("Patient") ?? new XElement[0]).ToList();
            var companies = (XmlFile("philips/companies.xml")?.Elements("Company") ?? new XElement[0]).ToList();
            var path = route.Split('/');
            // The patient of the GUID; a GUID no patient has is answered 404.
            XElement PatientByGuid(string guid)
            {
                var found = patients.FirstOrDefault(p => string.Equals((string)p.Element("PatientGuid"), guid, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    Send(context, 404, "text/plain", "Not Found");
                }
                return found;
            }
            if (route == "PayerIntegrationExternal.v002/Patient")
            {
                var given = new[] { "LastName", "FirstName", "DateOfBirth", "DeviceSerialNumber", "PatientGUID" }.Where(f => !string.IsNullOrEmpty(query[f])).ToList();
                var found = patients.Where(p => given.Count > 0 && given.All(f => string.Equals((string)p.Element(f == "PatientGUID" ? "PatientGuid" : f), query[f], StringComparison.OrdinalIgnoreCase))).ToList();
                if (found.Count != 1)
                {
                    Send(context, found.Count == 0 ? 404 : 300, "text/plain", found.Count == 0 ? "Not Found" : "Multiple Choices");
                    return;
                }
                SendXml(context, new XElement("PatientLocatorResponse", found[0].Element("PatientGuid"), found[0].Element("Token")));
            }
            else if (path.Length == 4 && path[0] == "PayerIntegrationExternal.v001" && path[1] == "Patient" && path[3] == "Compliance")
            {
                var patient = patients.FirstOrDefault(p => (string)p.Element("Token") == path[2]);
                if (patient == null)
                {
                    Send(context, 404, "text/plain", "Not Found");
                    return;
                }
                var start = DateTime.Parse(query["StartDate"], CultureInfo.InvariantCulture);
                var end = DateTime.Parse(query["EndDate"], CultureInfo.InvariantCulture);
                SendXml(context, new XElement("ComplianceResponse", new XElement("ComplianceDetails",
                    patient.Elements("ComplianceDetail").Where(d => ((DateTime)d.Element("Date")).Date >= start && ((DateTime)d.Element("Date")).Date <= end))));
            }
            else if (path.Length == 4 && route.StartsWith("PatientIntegrationExternal.v002/Sync/DeviceRegistration/"))
            {
                var patient = PatientByGuid(path[3]);
                if (patient != null)
                {
                    SendXml(context, new XElement("DeviceRegistrationResponse", patient.Element("PatientGuid"), patient.Element("DeviceSerialNumber")));
                }
            }
            else if (path.Length == 5 && path[0] == "EncoreExternalServices.REST" && path[2] == "patients" && path[4] == "demographics")
            {
                var patient = PatientByGuid(path[3]);
                if (patient != null)
                {
                    SendXml(context, new XElement("PatientDemographics", patient.Element("PatientGuid"), patient.Element("LastName"), patient.Element("FirstName"), patient.Element("DateOfBirth")));
                }
            }
            else if (context.HttpMethod == "POST" && route == "PatientIntegrationExternal.v002/Sync/DeviceRegistration")
            {
                var request = XElement.Parse(context.Body);
                var fields = new[] { "PatientGuid", "DeviceSerialNumberNew", "ModemSerialNumberNew", "DeactivateInDays" }.Select(f => ((string)request.Element(request.Name.Namespace + f) ?? "").Trim()).ToArray();
                var patient = PatientByGuid(fields[0]);
                if (patient != null)
                {
                    Keep("philips/registrations.txt", string.Join(" ", fields));
                    SendXml(context, new XElement("DeviceRegistrationResponse", patient.Element("PatientGuid"), new XElement("DeviceSerialNumber", fields[1])));
                }
            }
            else if (route == "PayerIntegrationExternal.v001/Company")
            {
                SendXml(context, new XElement("CompanyListResponse", new XElement("Result", "Success"),
                    new XElement("Companies", companies.Select(c => new XElement("Company", c.Elements().Where(e => e.Name != "Offices"))))));
            }
            else if (path.Length == 4 && path[1] == "Company" && path[3] == "Offices" && companies.Any(c => (string)c.Element("AccessKey") == path[2]))
            {
                var company = companies.First(c => (string)c.Element("AccessKey") == path[2]);
                SendXml(context, new XElement("OfficeListResponse", new XElement("Result", "Success"), new XElement("Offices", company.Element("Offices")?.Elements())));
            }
            else
            {
                Send(context, 404, "text/plain", "Not Found");
            }
        }

        private static byte[] Hex(string text)
        {
            return Encoding.ASCII.GetBytes(string.Concat(Encoding.UTF8.GetBytes(text).Select(b => b.ToString("X2"))));
        }

        #endregion

        #region WP1 and CPWS

        private void Wp1(Exchange context, string[] path, string body)
        {
            if (path.Length == 0 || File.Exists(Path.Combine(dataFolder, "wp1", path[0] + ".down")))
            {
                Send(context, 503, "text/html", "<html><body>Service Unavailable</body></html>");
                return;
            }
            var call = string.Join("/", path.Skip(1));
            var method = context.HttpMethod;
            var data = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            var sn = method == "POST" && call == "device" ? (string)data["Sn"] : path.Last();
            var pin = (string)data["Pin"];
            var registration = Received("wp1/" + Path.GetFileName(sn ?? "") + ".json");

            string code;
            JObject credentials = null;
            if (string.IsNullOrEmpty(sn) || string.IsNullOrEmpty(pin))
            {
                code = "97";
            }
            else if (!Lines("wp1/devices.txt").Any(d => d[0] == sn && d.Length > 1 && d[1] == pin))
            {
                code = "96";
            }
            else if (method == "POST" && call == "device")
            {
                code = File.Exists(registration) ? "98" : "100";
                if (code == "100")
                {
                    File.WriteAllText(registration, body);
                }
            }
            else if (!new[] { "POST watchpat/authenticate/", "POST device/reset/", "POST device/link/", "POST device/unregister/", "DELETE device/" }.Contains(method + " " + call.Substring(0, call.Length - sn.Length)))
            {
                Send(context, 404, "text/plain", "Not found");
                return;
            }
            else if (!File.Exists(registration))
            {
                code = "99";
            }
            else
            {
                code = "100";
                if (call.StartsWith("device/link/"))
                {
                    credentials = new JObject { ["Url"] = address + "wp1/" + path[0] + "/study/" + sn };
                }
                if (call.StartsWith("device/unregister/") || method == "DELETE")
                {
                    File.Delete(registration);
                }
            }
            SendJson(context, code == "100" ? 200 : 400, new JObject { ["IsError"] = code != "100", ["Message"] = code, ["Credentials"] = credentials });
        }

        private void Cpws(Exchange context, string name)
        {
            var endpoint = Path.Combine(dataFolder, "cpws", Path.GetFileName(name));
            if (context.HttpMethod != "POST" || !File.Exists(endpoint))
            {
                Send(context, 404, "text/plain", "Not found");
                return;
            }
            var header = File.ReadAllText(endpoint).Trim().Split(new[] { ':' }, 2);
            if (header[0].Length > 0 && (context.Headers[header[0]] ?? "").Trim() != (header.Length > 1 ? header[1].Trim() : ""))
            {
                Send(context, 401, "text/plain", "Unauthorized");
                return;
            }
            Keep("cpws/notifications.txt", name + " " + DateTime.UtcNow.ToString("o"));
            Send(context, 200, "text/plain", "");
        }

        #endregion

        #region Data and answers

        private List<string[]> Lines(string relativePath)
        {
            var path = Path.Combine(dataFolder, relativePath);
            return File.Exists(path)
                ? File.ReadAllLines(path).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(l => l.Length > 0).ToList()
                : new List<string[]>();
        }

        private JArray Json(string relativePath)
        {
            var path = Path.Combine(dataFolder, relativePath);
            return File.Exists(path) ? JsonConvert.DeserializeObject<JArray>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) : null;
        }

        private XElement XmlFile(string relativePath)
        {
            var path = Path.Combine(dataFolder, relativePath);
            return File.Exists(path) ? XElement.Load(path) : null;
        }

        private static DateTimeOffset Date(JToken value)
        {
            return value == null ? DateTimeOffset.MinValue : DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        private string Received(string relativePath)
        {
            var path = Path.Combine(dataFolder, "received", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        private void Keep(string relativePath, string line)
        {
            lock (listener)
            {
                File.AppendAllText(Received(relativePath), line + Environment.NewLine);
            }
        }

        private static void SendJson(Exchange context, int status, JObject body)
        {
            Send(context, status, "application/json", body.ToString(Formatting.None));
        }

        private static void SendXml(Exchange context, XElement body)
        {
            Send(context, 200, "text/xml", body.ToString(SaveOptions.DisableFormatting));
        }

        private static void Send(Exchange context, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            Exchange.Write(context.Stream, "HTTP/1.1 " + status + " " + HttpWorkerRequest.GetStatusDescription(status) + "\r\nContent-Type: " + contentType
                + "; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            // A HEAD request gets the body here too, although an HTTP answer to HEAD carries no
            // body.
            context.Stream.Write(bytes, 0, bytes.Length);
        }

        #endregion
    }
}
