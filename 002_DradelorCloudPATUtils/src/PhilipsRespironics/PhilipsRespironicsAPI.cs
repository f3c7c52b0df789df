/*
 * Wraps a remote DME REST service whose requests carry an HMAC-SHA256 signature, built from an id,
 * key and host stored as system values in the database. Each public call builds a relative URL and
 * signs it with CreateAuthorizedRequest; on HTTP 200 it either deserializes the XML body into a
 * response model or returns the raw text. Failures are traced and mailed to administrators rather
 * than thrown, so callers get null, an empty string or a partly filled object instead.
 * RunPatientComplianceBatch chains the calls for each patient with a device id: locate the
 * patient, fetch compliance since the last stored day, and write the records through
 * PatientComplianceData.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using Dradelor.CloudPAT.Logging.Notification;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using Dradelor.CloudPAT.Utils.Models;

namespace Dradelor.CloudPAT.Utils.PhilipsRespironics
{
    /// <summary>
    /// Philips Respironics DME API integration methods.
    /// </summary>
    public static class PhilipsRespironicsAPI
    {
        #region Vars

        /// <summary>
        /// Cached connection string, filled on first use by GetConnectionString.
        /// </summary>
        private static string _connectionString;

        #endregion

        #region Get values from DB

        /// <summary>
        /// Returns the cache. While the appSetting is missing or empty, every call reads the
        /// configuration again.
        /// </summary>
        internal static string GetConnectionString()
        {
            if (!string.IsNullOrEmpty(_connectionString))
            {
                return _connectionString;
            }

            _connectionString = ConfigurationManager.AppSettings["connectionString"];
            return _connectionString;
        }

        /// <summary>
        /// Read from the database on every call with no caching, as are the key and the host below,
        /// so each signed request costs three reads.
        /// </summary>
        internal static string GetAppId()
        {
            var connectionString = GetConnectionString();
            var appId = WAFbizComponents.SystemValue.ReadValue("Philips Respironics DME Authorization ID", connectionString);
            return appId;
        }

        internal static string GetAppKey()
        {
            var connectionString = GetConnectionString();
            var appKey = WAFbizComponents.SystemValue.ReadValue("Philips Respironics DME Key", connectionString);
            return appKey;
        }

        internal static string GetAppHost()
        {
            var connectionString = GetConnectionString();
            var appHost = WAFbizComponents.SystemValue.ReadValue("Philips Respironics DME Host", connectionString);
            return appHost;
        }

        // Format yyyy-MM-dd
        internal static string GetPatientComplianceTestDate()
        {
            var connectionString = GetConnectionString();
            return WAFbizComponents.SystemValue.ReadValue("Patient Compliance Test Date", connectionString);
        }

        #endregion

        #region Methods
        private static HttpWebRequest CreateAuthorizedRequest(string apiRequestURL)
        {
            var appId = GetAppId();
            var appKey = GetAppKey();
            var appHost = GetAppHost();
            // The host is joined to the relative path with one slash, so a host ending in a slash
            // yields a double slash in both the URL and the signed path.
            var fullApiRequestURL = string.Format("{0}/{1}", appHost, apiRequestURL);

            // UTC time to the second, in yyyyMMddHHmmss form. The same string goes into the
            // signature and the Timestamp header, so both must come from this one value.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            HMACSHA256 hmacsha256 = new HMACSHA256();
            // CommonEncryption.EncodeString, in its Hexadecimal mode, turns the stored key into
            // the HMAC key bytes.
            hmacsha256.Key = WAFdbComponents.CommonEncryption.EncodeString(appKey, WAFdbComponents.CommonEncryption.StringType.Hexadecimal);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fullApiRequestURL);
            // The signed text is the URI's AbsolutePath followed by the timestamp, converted the
            // same way as the key; the host and query string are not part of it. The header value
            // is the app id, a colon and the Base64 HMAC.
            var authorization = string.Format("{0}:{1}", appId, Convert.ToBase64String(hmacsha256.ComputeHash(WAFdbComponents.CommonEncryption.EncodeString(request.RequestUri.AbsolutePath + timestamp, WAFdbComponents.CommonEncryption.StringType.Hexadecimal))));
            // Sets the process-wide protocol list for all later ServicePointManager connections,
            // not just this request. It takes effect here because it runs before the request is
            // sent.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            request.Headers.Add("Authorization", authorization);
            request.Headers.Add("Timestamp", timestamp);

            return request;
        }

        /// <summary>
        /// Builds the same outer-then-inner report as the admin mail carries. It does not call
        /// Trace.Flush, so when the entry reaches the listeners depends on their own buffering.
        /// </summary>
        private static void WriteExceptionToTrace(Exception ex, out string message)
        {
            message = "Exception: " + ex.Message + ", source: " + ex.Source + ", Stack: " + ex.StackTrace;
            var inner = ex;
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
                message = message + "\r\nInner Exception: " + inner.Message + ", source: " + inner.Source + ", Stack: " + inner.StackTrace;
            }

            Trace.WriteLine(new WAFdbComponents.TraceDataError(message));
        }

        /// <summary>
        /// Mails the report to every distinct non-null administrator email with Notify set to 1,
        /// under a subject specific to this API.
        /// </summary>
        private static void SendEmailToAdmins(string message)
        {
            var connectionString = GetConnectionString();

            var admins = new List<string>();
            var query = @"SELECT DISTINCT Email FROM Login WHERE Role IN (SELECT Role FROM Role WHERE Role_name = 'administrator') AND Email IS NOT NULL AND Notify=1";
            using (var reader = WAFdbComponents.CommonDb.ExecuteReader(connectionString, query))
            {
                while (reader.Read())
                {
                    admins.Add(reader[0].ToString());
                }
            }

            (new EmailSender(admins.ToArray(), "Philips Respironics API Error", message) { IsBodyHTML = true }).SendMessage(true);
        }
        #endregion

        /// <summary>
        /// Provides a way for a system to obtain identification credentials for a patient.
        /// </summary>
        /// <param name="patientInfo">Patient info.</param>
        /// <returns>Obtained identification credentials.</returns>
        public static PatientLocatorResponse GetGeneralPatientLocator(PhilipsPatientInfo patientInfo)
        {
            // A null input returns null without any request, so callers have to check for it.
            if (patientInfo == null)
            {
                return null;
            }

            var queryUri = "PayerIntegrationExternal.v002/Patient";
            // Adds only non-empty fields, in the fixed order LastName, FirstName, DateOfBirth,
            // DeviceSerialNumber, PatientGUID, each escaped with Uri.EscapeDataString; the first
            // gets no leading ampersand. LastName "Doe Ray" and FirstName "Ann" give
            // "LastName=Doe%20Ray&FirstName=Ann".
            var queryString = string.Empty;
            if (!string.IsNullOrEmpty(patientInfo.LastName))
            {
                queryString += string.IsNullOrEmpty(queryString) ? "LastName=" + Uri.EscapeDataString(patientInfo.LastName) : "&LastName=" + Uri.EscapeDataString(patientInfo.LastName);
            }

            if (!string.IsNullOrEmpty(patientInfo.FirstName))
            {
                queryString += string.IsNullOrEmpty(queryString) ? "FirstName=" + Uri.EscapeDataString(patientInfo.FirstName) : "&FirstName=" + Uri.EscapeDataString(patientInfo.FirstName);
            }

            if (!string.IsNullOrEmpty(patientInfo.DateOfBirth))
            {
                queryString += string.IsNullOrEmpty(queryString) ? "DateOfBirth=" + Uri.EscapeDataString(patientInfo.DateOfBirth) : "&DateOfBirth=" + Uri.EscapeDataString(patientInfo.DateOfBirth);
            }

            if (!string.IsNullOrEmpty(patientInfo.DeviceSerialNumber))
            {
                queryString += string.IsNullOrEmpty(queryString) ? "DeviceSerialNumber=" + Uri.EscapeDataString(patientInfo.DeviceSerialNumber) : "&DeviceSerialNumber=" + Uri.EscapeDataString(patientInfo.DeviceSerialNumber);
            }

            if (!string.IsNullOrEmpty(patientInfo.PatientGUID))
            {
                queryString += string.IsNullOrEmpty(queryString) ? "PatientGUID=" + Uri.EscapeDataString(patientInfo.PatientGUID) : "&PatientGUID=" + Uri.EscapeDataString(patientInfo.PatientGUID);
            }
            
            // With no search field at all, no request is made and null is returned.
            if (string.IsNullOrEmpty(queryString))
            {
                return null;
            }

            // Created up front so the catch block can attach an ErrorMessage. A success status
            // other than 200 returns this empty object.
            var result = new PatientLocatorResponse();
            try
            {
                var request = CreateAuthorizedRequest(queryUri + "?" + queryString);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new StreamReader(new WAFdbComponents.TimeoutStream(response.GetResponseStream(), 60000)))
                        {
                            using (XmlTextReader reader = new XmlTextReader(sr))
                            {
                                // Turning off namespace processing lets XmlSerializer match
                                // element names even when the service puts its own xmlns on them.
                                reader.Namespaces = false;
                                var serializer = new XmlSerializer(typeof(PatientLocatorResponse));
                                result = (PatientLocatorResponse)serializer.Deserialize(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Status 300 and 404 count as expected outcomes: they set a user-facing message
                // and skip the admin mail. RunPatientComplianceBatch matches the 404 text by
                // substring, so changing that wording changes the batch's behaviour.
                var report = true;
                var message = string.Empty;
                if (ex is WebException)
                {
                    var errorResponse = ((WebException)ex).Response;
                    if (errorResponse != null)
                    {
                        using (HttpWebResponse httpResponse = (HttpWebResponse)errorResponse)
                        {
                            if (httpResponse.StatusCode == HttpStatusCode.MultipleChoices)
                            {
                                report = false;
                                result.ErrorMessage = "Multiple patients have been found. Please refine the search fields.";
                            }

                            if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                            {
                                report = false;
                                result.ErrorMessage = "No patient has been found. Please verify the information.";
                            }
                        }
                    }
                }

                // Anything else is traced, mailed to administrators and reported with a generic
                // message. That includes failures with no HTTP response, such as a timeout.
                if (report)
                {
                    var exceptionMessage = string.Empty;
                    WriteExceptionToTrace(ex, out exceptionMessage);
                    SendEmailToAdmins(exceptionMessage);
                    result.ErrorMessage = "An error occured during processing a request.";
                }
            }

            return result;
        }

        /// <summary>
        /// Obtains a patient's demographic data.
        /// </summary>
        /// <param name="patientLocator">Patient locator</param>
        /// <returns>Patient demographic data</returns>
        public static string GetPatientDemographics(PatientLocatorResponse patientLocator)
        {
            // Needs the PatientGuid of a located patient; without one it returns null.
            if (patientLocator == null || string.IsNullOrEmpty(patientLocator.PatientGuid))
            {
                return null;
            }

            var queryUri = string.Format("EncoreExternalServices.REST/v1/patients/{0}/demographics", patientLocator.PatientGuid);
            // Stays empty when the call fails or the status is not 200. Callers therefore see ""
            // for a failure and null only for missing input.
            var result = string.Empty;
            try
            {
                var request = CreateAuthorizedRequest(queryUri);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new StreamReader(new WAFdbComponents.TimeoutStream(response.GetResponseStream(), 60000)))
                        {
                            // The body text is returned as-is, with no parsing.
                            result = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }

            return result;
        }

        /// <summary>
        /// Retrieves device assignment data.
        /// </summary>
        /// <param name="patientLocator">Patient locator</param>
        /// <returns>Device registration information</returns>
        public static DeviceRegistrationResponse GetRegisterDevice(PatientLocatorResponse patientLocator)
        {
            if (patientLocator == null || string.IsNullOrEmpty(patientLocator.PatientGuid))
            {
                return null;
            }

            var queryUri = string.Format("PatientIntegrationExternal.v002/Sync/DeviceRegistration/{0}", patientLocator.PatientGuid);
            // Stays null both for a failed call and for a non-200 status, so callers cannot tell
            // the two apart.
            DeviceRegistrationResponse result = null;
            try
            {
                var request = CreateAuthorizedRequest(queryUri);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new StreamReader(new WAFdbComponents.TimeoutStream(response.GetResponseStream(), 60000)))
                        {
                            using (XmlTextReader reader = new XmlTextReader(sr))
                            {
                                reader.Namespaces = false;
                                var serializer = new XmlSerializer(typeof(DeviceRegistrationResponse));
                                result = (DeviceRegistrationResponse)serializer.Deserialize(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }

            return result;
        }

        /// <summary>
        /// Obtains PAT data.
        /// </summary>
        /// <param name="patientLocator">Patient locator</param>
        /// <param name="startDate">Date of the last stored compliance record; the default value requests the full period</param>
        /// <returns>Measurements and data available for compliance checking</returns>
        public static ComplianceResponse GetPatientCompliance(PatientLocatorResponse patientLocator, DateTime startDate)
        {
            // This call keys on the patient Token, not the PatientGuid the other methods use; a
            // missing token returns null.
            if (patientLocator == null || string.IsNullOrEmpty(patientLocator.Token))
            {
                return null;
            }

            DateTime testDate;
            if (!DateTime.TryParse(GetPatientComplianceTestDate(), out testDate))
            {
                testDate = DateTime.Now;
            }

            // The window ends the day before the test date. By default it starts 1095 days (3 ×
            // 365, leap days not counted) before the test date.
            var defaultEndDate = testDate.AddDays(-1);
            var defaultStartDate = testDate.AddDays(-1 * 365 * 3);

            // http://sandboxapi.encoreanywhere.com/PayerIntegrationExternal.v001/Patient/{patientToken}/Compliance?{parameters}
            var queryUri = "PayerIntegrationExternal.v001/Patient/{0}/Compliance?StartDate={1}&EndDate={2}";
            // A default startDate requests the whole default window. Otherwise the range starts
            // the day after the given date, so a last stored record on day D asks for D+1 through
            // the day before the test date. Dates are sent as yyyy-MM-dd.
            var url = string.Format(queryUri, patientLocator.Token, startDate == default(DateTime) ? defaultStartDate.ToString("yyyy-MM-dd") : startDate.AddDays(1).ToString("yyyy-MM-dd"), defaultEndDate.ToString("yyyy-MM-dd"));
            var result = new ComplianceResponse();
            try
            {
                var request = CreateAuthorizedRequest(url);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new StreamReader(new WAFdbComponents.TimeoutStream(response.GetResponseStream(), 60000)))
                        {
                            using (XmlTextReader reader = new XmlTextReader(sr))
                            {
                                reader.Namespaces = false;
                                var serializer = new XmlSerializer(typeof(ComplianceResponse));
                                result = (ComplianceResponse)serializer.Deserialize(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A 404 returns null without mailing administrators, which the batch treats as no
                // data. Any other failure is traced and mailed, and the empty ComplianceResponse
                // created above is returned.
                var report = true;
                var message = string.Empty;
                if (ex is WebException)
                {
                    var errorResponse = ((WebException)ex).Response;
                    if (errorResponse != null)
                    {
                        using (HttpWebResponse httpResponse = (HttpWebResponse)errorResponse)
                        {
                            if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                            {
                                report = false;
                                result = null;
                            }
                        }
                    }
                }

                if (report)
                {
                    var exceptionMessage = string.Empty;
                    WriteExceptionToTrace(ex, out exceptionMessage);
                    SendEmailToAdmins(exceptionMessage);
                }
            }

            return result;
        }

        /// <summary>
        /// This method provides the service clients with a way to register a device with a sleep service provider.
        /// </summary>
        /// <param name="patientLocator">Patient locator</param>
        /// <returns>Override code</returns>
        public static string PostRegisterDevice(PatientLocatorResponse patientLocator)
        {
            if (patientLocator == null || string.IsNullOrEmpty(patientLocator.PatientGuid))
            {
                return null;
            }

            // Posts to the registration path with no patient segment; the XML body identifies the
            // patient instead.
            var queryUri = string.Format("PatientIntegrationExternal.v002/Sync/DeviceRegistration");
            var result = string.Empty;
            try
            {
                var request = CreateAuthorizedRequest(queryUri);
                request.Method = "POST";
                request.ContentType = "text/xml";
                var encoding = new UTF8Encoding();
                // Only PatientGuid is filled into the template; the remaining element values are
                // fixed text.
                string reqString = String.Format(
                @"<DeviceRegistrationRequest xmlns = 'http://services.encoreanywhere.com/REST/PatientIntegration/v002' >
                    <PatientGuid>{0}</PatientGuid>
                    <DeviceSerialNumberNew>TestDradelorP018087192F00</DeviceSerialNumberNew>
                     <ModemSerialNumberNew> W000011414 </ModemSerialNumberNew>
                     <DeactivateInDays>120</DeactivateInDays>
                </DeviceRegistrationRequest>", patientLocator.PatientGuid);
                // ContentLength is set from the UTF-8 byte count, not the character count. The
                // body must be written before GetResponse is called.
                byte[] data = encoding.GetBytes(reqString);

                request.ContentLength = data.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new StreamReader(new WAFdbComponents.TimeoutStream(response.GetResponseStream(), 60000)))
                        {
                            // Returns the raw response text, which is empty on failure or a
                            // non-200 status.
                            result = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }

            return result;
        }

        /// <summary>
        /// Runs DME compliance batch job.
        /// </summary>
        public static void RunPatientComplianceBatch()
        {
            var connectionString = GetConnectionString();

            var patientInfo = new List<PhilipsPatientInfo>();

            // Returns one row per patient with a device id, carrying the date of that patient's
            // newest PatientCompliance record, or NULL when there is none.
            var query = @"SELECT Patient, DMEDevicePatientId, 
                (SELECT TOP(1) [PatientCompliance].[Date] FROM [PatientCompliance] WHERE [PatientCompliance].[Patient] = [Patient].[Patient] ORDER BY [PatientCompliance].[Date] DESC) AS ComplianceDate 
                FROM Patient WHERE DMEDevicePatientId IS NOT NULL";
            try
            {
                // All rows are read into the list, and the reader is disposed, before any web call
                // or per-patient database work starts.
                using (var reader = WAFdbComponents.CommonDb.ExecuteReader(connectionString, query))
                {
                    while (reader.Read())
                    {
                        DateTime complianceDate;
                        // A NULL date becomes an empty string, so TryParse fails and
                        // complianceDate stays default(DateTime). GetPatientCompliance then asks
                        // for the full default window.
                        var hasComplianceData = DateTime.TryParse(reader["ComplianceDate"].ToString(), out complianceDate);
                        // PatientGUID is the only search field set, so the locator query is a
                        // PatientGUID parameter alone. An empty device id makes
                        // GetGeneralPatientLocator return null; the ErrorMessage check below then
                        // throws, and the outer catch handles it.
                        patientInfo.Add(new PhilipsPatientInfo {
                            PatientId = reader["Patient"].ToString(),
                            PatientGUID = reader["DMEDevicePatientId"].ToString(),
                            ComplianceDate = complianceDate,
                            HasComplianceData = hasComplianceData
                        });
                    }
                }
                
                foreach(var pInfo in patientInfo)
                {
                    var patientComplianceData = new PatientComplianceData(pInfo.PatientId, pInfo.ComplianceDate, pInfo.HasComplianceData);
                    var locator = GetGeneralPatientLocator(pInfo);
                    // Matches the text GetGeneralPatientLocator sets on a 404. Other error
                    // messages fall through to the compliance call with a locator that may lack a
                    // Token, in which case GetPatientCompliance returns null.
                    if (!string.IsNullOrEmpty(locator.ErrorMessage) && locator.ErrorMessage.Contains("No patient has been found."))
                    {
                        patientComplianceData.UpdateIsDMEActive();
                        continue;
                    }

                    var data = GetPatientCompliance(locator, pInfo.ComplianceDate);
                    // Null means either no token or a 404 from the compliance call; the patient
                    // still goes through UpdateIsDMEActive.
                    if (data == null)
                    {
                        patientComplianceData.UpdateIsDMEActive();
                        continue;
                    }

                    // The earliest returned date goes to CompleteEmptyRecords before any insert.
                    // This happens only for patients that already had stored data, and only when
                    // new rows came back.
                    if (pInfo.HasComplianceData && data.ComplianceDetails.Count > 0)
                    {
                        var firstDate = data.ComplianceDetails.Distinct().OrderBy(e => e.Date).First().Date;
                        patientComplianceData.CompleteEmptyRecords(firstDate);
                    }

                    // Distinct uses the default equality of the detail type, so it removes only
                    // entries that type considers equal.
                    foreach (var cd in data.ComplianceDetails.Distinct())
                    {
                        patientComplianceData.Insert(cd.Date, cd?.AHI, cd?.AutoCpapMeanPressure, cd?.AverageCPAPDevicePressureLTE90,
                            cd?.BlowerTimeDuration, cd?.ClearAirwayApnea, cd?.LargeLeakMinutes, cd?.PeriodicBreathingMinutes, cd?.UsageMinutes);
                    }

                    // UpdateIsDMEActive runs on every path that finishes a patient, including the
                    // two early continues.
                    patientComplianceData.UpdateIsDMEActive();
                }
            }
            catch(Exception ex)
            {
                // An exception for one patient ends the batch for all remaining patients, with a
                // single admin mail.
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }
        }

        /// <summary>
        /// Obtains the list of companies which care accessed by the client.
        /// </summary>
        /// <returns>List of companies.</returns>
        public static CompanyListResponse GetCompanyAccessList()
        {
            var queryUri = "PayerIntegrationExternal.v001/Company";
            // Stays null for a failed call or a non-200 status.
            CompanyListResponse result = null;
            try
            {
                var request = CreateAuthorizedRequest(queryUri);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new StreamReader(new WAFdbComponents.TimeoutStream(response.GetResponseStream(), 60000)))
                        {
                            using (XmlTextReader reader = new XmlTextReader(sr))
                            {
                                reader.Namespaces = false;
                                var serializer = new XmlSerializer(typeof(CompanyListResponse));
                                result = (CompanyListResponse)serializer.Deserialize(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }

            return result;
        }

        /// <summary>
        /// Obtains the list of offices to which the client has access.
        /// </summary>
        /// <returns>List of offices.</returns>
        public static OfficeListResponse GetOfficeAccessList(string accessKey)
        {
            // accessKey goes into the path unescaped, and since the path is signed, it is part of
            // the signature too.
            var queryUri = string.Format("PayerIntegrationExternal.v001/Company/{0}/Offices", accessKey);
            // Stays null for a failed call or a non-200 status.
            OfficeListResponse result = null;
            try
            {
                var request = CreateAuthorizedRequest(queryUri);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var sr = new StreamReader(new WAFdbComponents.TimeoutStream(response.GetResponseStream(), 60000)))
                        {
                            using (XmlTextReader reader = new XmlTextReader(sr))
                            {
                                reader.Namespaces = false;
                                var serializer = new XmlSerializer(typeof(OfficeListResponse));
                                result = (OfficeListResponse)serializer.Deserialize(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Empty;
                WriteExceptionToTrace(ex, out message);
                SendEmailToAdmins(message);
            }

            return result;
        }
    }
}
