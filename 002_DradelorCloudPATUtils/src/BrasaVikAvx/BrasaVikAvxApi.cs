/*
 * Wraps the BrasaVik AirView REST API behind one method per endpoint. Each public method builds a
 * path and a query string and hands them to the private CallApi. CallApi sends a GET, POST or PUT
 * through RestApiHelper with the configured credentials and stores the parsed result in
 * LastResponse. The public method then copies one part of LastResponse into its out value and
 * reports success by looking up the response code in a fixed list. GetPatients(int) chains calls:
 * it lists organizations first, then gathers patients from each one. Because LastResponse is
 * shared, a caller must read LastMessage after the call it wants explained and before making the
 * next one.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Collections.Generic;

using Dradelor.CloudPAT.Utils.BrasaVikAvx.Classes;
using Dradelor.CloudPAT.Utils.Helpers;

namespace Dradelor.CloudPAT.Utils.BrasaVikAvx
{
    /// <summary>
    /// Client for the BrasaVik AirView REST API. Every call replaces LastResponse, so LastMessage and
    /// the out values reflect only the most recent call.
    /// </summary>
    public class BrasaVikAvxApi
    {
        /// <summary>
        /// The username, password and integrator id are read from app settings once, when the
        /// instance is created, but CallApi reads the base URL again on every call.
        /// </summary>
        private string username = ConfigurationManager.AppSettings["brasaVikAvxUsername"];
        private string password = ConfigurationManager.AppSettings["brasaVikAvxPassword"];
        private string integratorId = ConfigurationManager.AppSettings["brasaVikAvxIntegratorId"];

        /// <summary>
        /// These codes count as success for every public method. None of them has an entry in
        /// errorMessages, so after a successful call LastMessage returns "Unknown response". The
        /// same holds for the -1 that CallApi stores when nothing comes back.
        /// </summary>
        private long[] responseSuccess = { 0, 1000000, 1002000, 1003000, 1004000, 1005000 };
        /// <summary>
        /// This is the text shown to users for known failure codes; any code missing here falls
        /// through to "Unknown response" in LastMessage.
        /// </summary>
        private Dictionary<long, string> errorMessages = new Dictionary<long, string>()
        {
            {1001002, "The noOfDays is specified and endDate is missing / There are no parameters defined and a session date is not specified"},
            {1001003, "Invalid parameter value"},
            {1001004, "Date is not in the correct format"},
            {1001005, "Badly formed data"},
            {1002001, "Requesting user does not have access to the patient / invalid credentials"},
            {1002002, "Mandatory Field Missing"},
            {1002010, "JSON object does not match schema"},
            {1002100, "Invalid Parameter General / Device type included without a device serial number / Device serial number included without device type"},
            {1002101, "Device serial number already assigned to another patient"},
            {1002102, "Module serial number already assigned to another patient"},
            {1002103, "Module serial number not assigned to your organization "},
            {1002105, "Incorrect serial number/device number combination"},
            {1003001, "Patient not found"},
            {1004001, "Requesting user does not have access to the patient"},
            {1005001, "Requesting user does not have access to the organization"},
            {1005101, "Supplied location ID does not exist, or requesting user does not have access to the organization to which the supplied location ID belongs."},
            {1013001, "Requesting user does not have access to the patient"}
        };

        public Response LastResponse { get; private set; }
        public string LastMessage
        {
            get
            {
                return errorMessages.ContainsKey(LastResponse.ResponseCode) ? errorMessages[LastResponse.ResponseCode] : "Unknown response";
            }
        }

        public BrasaVikAvxApi()
        {
        }

        /// <summary>
        /// Looks up one patient by device serial number and birth date. Both values go into the
        /// query string exactly as passed, so the birth date must already be in the form the API
        /// expects.
        /// </summary>
        public bool GetPatient(string serialNo, string dob, out SearchResult searchResult)
        {
            this.CallApi("patients", string.Format("device_serialNo={0}&dob={1}", serialNo, dob));
            searchResult = LastResponse.SearchResult;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        public bool GetOrganizations(out NameIdPair<string>[] orgs)
        {
            this.CallApi("orgs", string.Empty);
            orgs = LastResponse.Orgs;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        public bool GetLocations(string orgId, out NameIdPair<string>[] locations)
        {
            this.CallApi(string.Format("orgs/{0}/locations", orgId), string.Empty);
            locations = LastResponse.Locations;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        public bool GetClinicalUsers(string location, out NameIdPair<Person>[] users)
        {
            this.CallApi(string.Format("locations/{0}/clinicalUsers", location), string.Empty);
            users = LastResponse.ClinicalUsers;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        /// <summary>
        /// Collects patient ids across every organization the user can see. If listing
        /// organizations fails, or any single organization fails, the partial list is dropped and
        /// patients is null, so a caller never gets a mix of results. LastResponse then holds the
        /// failing call. Organizations that return a null or empty list add nothing.
        /// </summary>
        public bool GetPatients(int daysBack, out List<Guid> patients)
        {
            NameIdPair<string>[] orgs;
            List<Guid> orgPatients;
            if (!GetOrganizations(out orgs))
            {
                patients = null;
                return false;
            }

            patients = new List<Guid>();
            foreach (NameIdPair<string> org in orgs)
            {
                if (!GetPatients(org.Id, daysBack, out orgPatients))
                {
                    patients = null;
                    return false;
                }

                if (orgPatients != null && orgPatients.Count > 0)
                {
                    patients.AddRange(orgPatients);
                }
            }

            return true;
        }

        public bool GetPatients(string orgId, int daysBack, out List<Guid> patients)
        {
            // A daysBack of 0 sends no filter and returns all patients. Any other value sends a
            // start time measured from now; with 7, that is UTC time seven days ago, written with
            // a literal "Z".
            string parameters = daysBack == 0
                                    ? string.Empty
                                    : string.Format("fromDate={0}", DateTime.UtcNow.AddDays(-daysBack).ToString("yyyy-MM-ddTHH:mm:ssZ"));
            this.CallApi(string.Format("orgs/{0}/patients", orgId), parameters);
            patients = LastResponse.Patients;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        public bool GetPatientDetails(string ecn, out Patient patient)
        {
            this.CallApi(string.Format("patients/{0}", ecn), string.Empty);
            patient = LastResponse.Patient;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        public bool GetPatientPhysicians(string ecn, out Physician[] physicians)
        {
            this.CallApi(string.Format("patients/{0}/physicianOrgs", ecn), string.Empty);
            physicians = LastResponse.Physicians;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        public bool GetPhysicians(out Physician[] physicians)
        {
            this.CallApi("physicians", string.Empty);
            physicians = LastResponse.Physicians;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        public bool GetPatientData(string ecn, string sessionDate, out PatientData patientData)
        {
            this.CallApi(string.Format("patients/{0}/data/sessions/{1}", ecn, sessionDate), string.Empty);
            patientData = LastResponse.PatientData;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        /// <summary>
        /// Asks for noOfDays of sessions ending at endDate. Code 1001002 in errorMessages covers
        /// the case of a noOfDays sent with no endDate.
        /// </summary>
        public bool GetPatientData(string ecn, int noOfDays, string endDate, out PatientData patientData)
        {
            this.CallApi(string.Format("patients/{0}/data/sessions", ecn),
                         string.Format("noOfDays={0}&endDate={1}", noOfDays, endDate));
            patientData = LastResponse.PatientData;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        /// <summary>
        /// Filters sessions by the date the data was received rather than by session date, and
        /// passes the date string through unchanged.
        /// </summary>
        public bool GetPatientDataByReceivedDate(string ecn, string receivedDate, out PatientData patientData)
        {
            this.CallApi(string.Format("patients/{0}/data/sessions", ecn),
                         string.Format("receivedOn={0}", receivedDate));
            patientData = LastResponse.PatientData;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        /// <summary>
        /// Sends a POST with no body. The new subscription id is read from Uuid, which CallApi
        /// copies from the top level of the result when the result carries no Response object.
        /// </summary>
        public bool Subscribe(string ecn, out Guid subscriptionUUID)
        {
            this.CallApi(string.Format("subscriptions/patients/{0}/data/sessions", ecn), string.Empty, true);
            subscriptionUUID = LastResponse.Uuid;

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        /// <summary>
        /// Sends a PUT whose body sets this patient's integrator status to "complete", under the
        /// integrator id read from app settings.
        /// </summary>
        public bool SetIntegratorStatus(string ecn)
        {
            BrasaVikAvxRequest request = new BrasaVikAvxRequest();
            request.Integrator = new Integrator();

            //set the integrator status
            request.Integrator.Status = "complete";

            this.CallApi(string.Format("patients/{0}/integrators/{1}", ecn, integratorId), string.Empty, false, true, request);

            return responseSuccess.Contains(LastResponse.ResponseCode);
        }

        /// <summary>
        /// This is the single path to the network for the class. The URL is the base URL, then
        /// "v1", then the operation, then "?" and the parameters only when there are any. For
        /// example, operation "orgs/7/locations" with no parameters gives
        /// "{base}/v1/orgs/7/locations". isPost is checked before isPut, so passing both sends a
        /// POST. Every outcome replaces LastResponse.
        /// </summary>
        private void CallApi(string operationName, string parameters, bool isPost = false, bool isPut = false, BrasaVikAvxRequest payload = null)
        {
            string version = "v1";
            string callUrl = string.Format("{0}/{1}/{2}{3}", ConfigurationManager.AppSettings["brasaVikAvxBaseURL"], version, operationName,
                                           parameters == string.Empty ? string.Empty : "?" + parameters);

            BrasaVikAvxResponse result;
            if (isPost)
            {
                result = RestApiHelper.PostRequest<BrasaVikAvxRequest, BrasaVikAvxResponse>(callUrl, payload, username, password, "application/json");
            }
            else if (isPut)
            {
                result = RestApiHelper.PutRequest<BrasaVikAvxRequest, BrasaVikAvxResponse>(callUrl, payload, username, password, "application/json");
            }
            else
            {
                result = RestApiHelper.GetRequest<BrasaVikAvxResponse>(callUrl,
                                                                     username,
                                                                     password);
            }


            // A missing result becomes code -1, which is not in responseSuccess, so the calling
            // method returns false.
            if (result == null)
            {
                this.LastResponse = new Response() { ResponseCode = -1, ResponseDesc = "Undefined response" };
            }
            else if (result.Response == null)
            {
                // A result with no Response object is treated as success with code 0, keeping the
                // top-level Uuid and Resource for callers such as Subscribe.
                this.LastResponse = new Response()
                {
                    ResponseCode = 0,
                    ResponseDesc = "Success",
                    Uuid = result.Uuid,
                    Resource = result.Resource
                };
            }
            else
            {
                this.LastResponse = result == null ? new Response() { ResponseCode = -1, ResponseDesc = "Undefined response" } : result.Response;
            }
        }
    }
}
