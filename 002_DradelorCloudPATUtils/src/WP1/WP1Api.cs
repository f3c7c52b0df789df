/*
 * Wraps the device endpoints of the WP1 REST service. Each public method fills a request object
 * with the configured client and version plus the caller's serial number and PIN, then hands it to
 * one shared sender. The sender posts JSON, or sends a DELETE, to the primary base URL up to three
 * times, then tries the secondary base URL three more times. It records the reply in LastResponse,
 * which callers read afterwards directly or through LastMessage. Base URLs and the last stored
 * admin alert come from WP1Utils when the instance is built, and admin emails report fallbacks,
 * total failures and recovery.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.WP1.Classes;

namespace Dradelor.CloudPAT.Utils.WP1
{
    /// <summary>
    /// Class that handles device/study endpoints
    /// </summary>
    public class WP1Api
    {
        /// <summary>
        /// Replaced after every request that completes without an exception, including replies
        /// where WP1 flags an error; when all attempts fail it keeps the earlier response with its
        /// error fields rewritten, and it is null until the first request completes.
        /// </summary>
        public WP1Response LastResponse { get; private set; }
        public string LastMessage
        {
            get
            {
                // Maps the numeric code in Message to its text; a code missing from the table,
                // e.g. "90", comes back as "Unknown response:90".
                return errorMessages.ContainsKey(LastResponse.Message) ? errorMessages[LastResponse.Message] : "Unknown response:" + LastResponse.Message;
            }
        }

        /// <summary>
        /// Response codes WP1 returns in Message, keyed as strings; "100" is the only success
        /// entry.
        /// </summary>
        private Dictionary<string, string> errorMessages = new Dictionary<string, string>()
        {
            { "83", "The device has already been in use." },
            { "86", "Unsupported region." },
            { "87", "The test has not started yet." },
            { "88", "Unsupported client version." },
            { "89", "Unsupported client name." },
            { "91", "Test data upload has not completed." },
            { "95", "There is no available file." },
            { "96", "Wrong serial number or PIN." },
            { "97", "Mandatory parameter is missing." },
            { "98", "The device is already registered." },
            { "99", "The serial number is not registered." },
            { "100", "Successful call to WP1." }
        };

        private string client;
        private string version;
        private string testCompletionApi;
        private string region;
        private string errorHandler;
        private string baseUrl;
        private string baseUrl2;
        /// <summary>
        /// Pause in milliseconds after each failed attempt, passed to Thread.Sleep.
        /// </summary>
        private int retrySleep;
        /// <summary>
        /// Set from the stored alert at construction and only ever cleared, by EmailAdminsOk; a
        /// fallback success does not set it.
        /// </summary>
        private bool inErrorState;
        private string lastErrorEmail;

        public WP1Api()
        {
            client = ConfigurationManager.AppSettings["WP1Client"];
            version = ConfigurationManager.AppSettings["WP1Version"];
            testCompletionApi = ConfigurationManager.AppSettings["WP1TestCompletionApi"];
            region = ConfigurationManager.AppSettings["WP1Region"];
            errorHandler = ConfigurationManager.AppSettings["WP1ErrorHandler"];
            // int.Parse throws if WP1RetrySleep is missing or not a whole number, so the instance
            // cannot be built without it.
            retrySleep = int.Parse(ConfigurationManager.AppSettings["WP1RetrySleep"]);
            // Values come through the five-minute cache in WP1Utils, and this instance keeps the
            // URLs it got here for its whole life.
            WP1Utils.GetWP1BaseUrls(out baseUrl, out baseUrl2, out lastErrorEmail);
            // A non-blank stored alert means an earlier failure email was never followed by a
            // recovery email.
            inErrorState = !string.IsNullOrWhiteSpace(lastErrorEmail);
        }

        /// <summary>
        /// Device Registration
        /// </summary>
        /// <param name="sn">Device Serial Number</param>
        /// <param name="pin">Device Pin</param>
        /// <param name="pinType">Pin type</param>
        /// <param name="companyCode">Unique identifier of the Channel that the device belongs to</param>
        /// <param name="numberOfRetries">The number of retries for invalid pin</param>
        /// <param name="emailForNotifications">Email address for error notifications</param>
        /// <param name="hashtoken">Token appended to the test completion endpoint</param>
        /// <returns></returns>
        public bool DeviceRegistration(string sn, string pin, string pinType, string companyCode, int numberOfRetries,
            string emailForNotifications, string hashtoken)
        {
            var req = new WP1DeviceRegistrationRequest();
            req.Sn = sn;
            req.Pin = pin;
            req.Client = client;
            req.Version = version;
            req.EmailForNotifications = emailForNotifications;
            // Plain concatenation with no separator, so the configured prefix must end where the
            // token begins.
            req.TestCompletionApi = testCompletionApi + hashtoken;
            req.Region = region;
            req.CompanyCode = companyCode;
            req.Policy = new Policy();
            req.Policy.ErrorHandler = errorHandler;
            req.Policy.NumberOfRetries = numberOfRetries;
            req.Policy.PinType = pinType;

            // True only when a request completed and WP1 did not flag an error; details stay in
            // LastResponse.
            return PostOrDeleteRequestWithRetries("/device", req);
        }

        /// <summary>
        /// Device Authentication
        /// </summary>
        /// <param name="sn">Device Serial Number</param>
        /// <param name="pin">Device Pin</param>
        /// <returns></returns>
        public bool Authentication(string sn, string pin)
        {
            var req = new WP1GetDeviceAuthRequest();
            req.Pin = pin;
            req.Client = client;
            req.Version = version;
            // The serial number goes in the path while the PIN travels in the JSON body.
            return PostOrDeleteRequestWithRetries("/watchpat/authenticate/" + sn, req);
        }

        /// <summary>
        /// Clears the number of invalid pin attempts
        /// </summary>
        /// <returns>Return success or failure</returns>
        public bool DeviceResetCounter(string sn, string pin)
        {
            var req = new WP1GetDeviceAuthRequest();
            req.Pin = pin;
            req.Client = client;
            req.Version = version;
            return PostOrDeleteRequestWithRetries("/device/reset/" + sn, req);
        }

        /// <summary>
        /// Device Link
        /// </summary>
        /// <param name="sn">Device Serial Number</param>
        /// <param name="pin">Device Pin</param>
        /// <param name="link">Resulting endpoints</param>
        /// <returns></returns>
        public bool GetDeviceLink(string sn, string pin, out Credentials link)
        {
            var req = new WP1GetDeviceLinkRequest();
            req.Pin = pin;
            req.Client = client;
            req.Version = version;
            var succeeded = PostOrDeleteRequestWithRetries("/device/link/" + sn, req);
            // Read whatever the outcome: if every attempt threw, LastResponse is still the object
            // from an earlier call, so link holds that call's Credentials.
            link = LastResponse.Credentials;
            return succeeded;
        }

        /// <summary>
        /// Device Unregister
        /// </summary>
        /// <param name="sn">Device Serial Number</param>
        /// <param name="pin">Pin in the device</param>
        /// <returns></returns>
        public bool DeviceUnregister(string sn, string pin)
        {
            var req = new WP1GetDeviceLinkRequest();
            req.Pin = pin;
            req.Client = client;
            req.Version = version;
            return PostOrDeleteRequestWithRetries("/device/unregister/" + sn, req);
        }

        /// <summary>
        /// Device Remove
        /// </summary>
        /// <param name="sn">Device Serial Number</param>
        /// <param name="pin">Pin in the device</param>
        /// <returns></returns>
        public bool DeviceRemove(string sn, string pin)
        {
            var req = new WP1GetDeviceLinkRequest();
            req.Pin = pin;
            req.Client = client;
            req.Version = version;
            // The only caller that sends a DELETE instead of a POST.
            return PostOrDeleteRequestWithRetries("/device/" + sn, req, true);
        }

        /// <summary>
        /// Primary attempts run with secondaryURL false and, after three exceptions, call this
        /// method once more with it true, so there are at most six attempts and six sleeps. Only
        /// exceptions trigger a retry; a reply that WP1 marks as an error returns at once.
        /// </summary>
        private bool PostOrDeleteRequestWithRetries<T>(string endpoint, T postData, bool isDelete = false, bool secondaryURL = false)
        {
            var url = secondaryURL ? baseUrl2 + endpoint : baseUrl + endpoint;

            var retries = 0;
            while(retries < 3)
            {
                try
                {
                    // Either branch sends the body as JSON and reads the reply as a WP1Response.
                    LastResponse = isDelete ? RestApiHelper.DeleteRequest<T, WP1Response>(url, postData, "application/json") :
                        RestApiHelper.PostRequest<T, WP1Response>(url, postData, "application/json");
                    // Reaching here means the call completed: a fallback success alerts admins, a
                    // primary success may send the recovery email. SendEmailToAdmins drops a
                    // message equal to the stored alert, so repeated fallback successes mail once.
                    if (secondaryURL)
                    {
                        WP1Utils.SendEmailToAdmins("Three attempts to call WP1 API failed, URL for fallback was used successfully.");
                    }
                    else
                    {
                        EmailAdminsOk();
                    }
                    return !LastResponse.IsError;
                }
                catch
                {
                    // The pause also follows the third failure, before fallback or giving up.
                    Thread.Sleep(retrySleep);
                }
                retries++;
            }
            // Only the primary pass may fall back; the secondary pass ends here with the
            // both-failed alert.
            if (!secondaryURL)
            {
                //Try secondary
                if (string.IsNullOrWhiteSpace(baseUrl2))
                {
                    // No secondary endpoint
                    WP1Utils.SendEmailToAdmins("Three attempts to call WP1 API failed, and no secondary URL for fallback is configured.");
                }
                else
                {
                    // The secondary pass returns its own result, so the failure handling below
                    // runs at most once per call.
                    return PostOrDeleteRequestWithRetries(endpoint, postData, isDelete, true);
                }
            }
            else
            {
                WP1Utils.SendEmailToAdmins("Three attempts to call WP1 API failed, on both primary and secondary URLs.");
            }
            // With no earlier response there is nothing to mark as failed, so the failure surfaces
            // as an exception instead of false.
            if (LastResponse != null)
            {
                LastResponse.IsError = true;
                LastResponse.Message = "There is a communications issue, please try again later.";
            }
            else
            {
                throw new Exception("Cannot get data from URL:" + url + ". Request returned null.");
            }
            return false;
        }

        private void EmailAdminsOk()
        {
            // A recovery email is sent only when this instance started in an error state, and
            // only once.
            if (!inErrorState)
            {
                return;
            }
            // clearErrors stores an empty alert, so instances built later start with inErrorState
            // false and send no further recovery email.
            WP1Utils.SendEmailToAdmins("WP1 API was called successfully on primary URL.", true);
            inErrorState = false;
        }
    }
}
