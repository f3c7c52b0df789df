/*
 * Defines the JSON shapes exchanged with the BrasaVik AVX service, mapped to the service's key
 * names with Newtonsoft attributes. BrasaVikAvxResponse wraps a Response that carries fields for
 * several different replies at once, and keys a reply lacks leave their properties null or
 * default. Several counts and durations go through custom converters. Clinical figures such as the
 * respiratory event rates stay strings until InsertBrasaVikPatientCompliance parses them with the
 * invariant culture. BrasaVikAvxNotify derives a patient's ECN from its resource path.
 */
using System;
using System.Collections.Generic;
using Dradelor.CloudPAT.Utils.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dradelor.CloudPAT.Utils.BrasaVikAvx.Classes
{
    /// <summary>
    /// Serialises as {"integrator":{"status":...}}, and Status is sent exactly as given.
    /// </summary>
    public class BrasaVikAvxRequest
    {
        [JsonProperty("integrator")]
        public Integrator Integrator { get; set; }
    }

    public class Integrator
    {
        [JsonProperty("status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// ECN has no JsonProperty and no setter, so it is computed from Resource. Newtonsoft still
    /// writes public getters when serialising, so serialising an instance throws for any other
    /// Resource shape.
    /// </summary>
    public class BrasaVikAvxNotify
    {
        [JsonProperty("resource")]
        public string Resource { get; set; }

        public string ECN
        {
            // Accepts only "patients/{ecn}/data/sessions" and returns the ecn segment as text,
            // without parsing it as a Guid. A null Resource gets the message below too.
            get
            {
                var parts = Resource?.Split('/');
                // Split keeps empty segments, so "/patients/x/data/sessions" gives five parts and
                // so does a trailing slash; both throw. "patients/x/data/sessions" returns "x".
                if ((parts?.Length != 4) || (parts[0] != "patients") || (parts[2] != "data") || (parts[3] != "sessions"))
                {
                    // The doubled braces print as literal braces, so the message shows the
                    // expected path pattern.
                    throw new Exception($"Invalid Resource value, not 'patients/{{ecn}}/data/sessions'");
                }

                return parts[1];
            }
        }

        /// <summary>
        /// Because the property is a Guid, deserialisation fails when UUID is not a valid Guid
        /// string.
        /// </summary>
        [JsonProperty("UUID")]
        public Guid Uuid { get; set; }

        [JsonProperty("updatedOn")]
        public DateTimeOffset UpdatedOn { get; set; }
    }

    /// <summary>
    /// Matches a body whose top-level HealthChecks key holds the usual envelope of resource, UUID
    /// and Response.
    /// </summary>
    public class HealthChecksResponse
    {
        [JsonProperty("HealthChecks")]
        public BrasaVikAvxResponse HealthChecks { get; set; }
    }

    public class BrasaVikAvxResponse
    {
        [JsonProperty("Response")]
        public Response Response { get; set; }

        [JsonProperty("resource")]
        public string Resource { get; set; }

        [JsonProperty("UUID")]
        public Guid Uuid { get; set; }
    }

    public class Response
    {
        /// <summary>
        /// Read through ParseStringToLongConverter instead of Newtonsoft's default long handling;
        /// TotalCount, OrgId, Usage.Duration and AmbHumidity are read the same way.
        /// </summary>
        [JsonProperty("responseCode")]
        [JsonConverter(typeof(ParseStringToLongConverter))]
        public long ResponseCode { get; set; }

        [JsonProperty("responseDesc")]
        public string ResponseDesc { get; set; }

        [JsonProperty("releaseVersion")]
        public string ReleaseVersion { get; set; }

        [JsonProperty("searchResult")]
        public SearchResult SearchResult { get; set; }

        /// <summary>
        /// NameIdPair's Name is a plain string for orgs and locations but a Person object for
        /// clinical users.
        /// </summary>
        [JsonProperty("orgs")]
        public NameIdPair<string>[] Orgs { get; set; }

        [JsonProperty("totalCount")]
        [JsonConverter(typeof(ParseStringToLongConverter))]
        public long TotalCount { get; set; }

        [JsonProperty("locations")]
        public NameIdPair<string>[] Locations { get; set; }

        [JsonProperty("clinicalUsers")]
        public NameIdPair<Person>[] ClinicalUsers { get; set; }

        /// <summary>
        /// Each entry must be a Guid string, or deserialisation of the whole response fails.
        /// </summary>
        [JsonProperty("patients")]
        public List<Guid> Patients { get; set; }

        [JsonProperty("ecn")]
        public Guid Ecn { get; set; }

        [JsonProperty("patient")]
        public Patient Patient { get; set; }

        [JsonProperty("physicians")]
        public Physician[] Physicians { get; set; }

        [JsonProperty("patientData")]
        public PatientData PatientData { get; set; }

        /// <summary>
        /// Without JsonProperty, Newtonsoft matches these by property name and falls back to a
        /// case-insensitive match, so resource and UUID keys inside the Response object also land
        /// here.
        /// </summary>
        public string Resource { get; set; }

        public Guid Uuid { get; set; }
    }

    public class SearchResult
    {
        [JsonProperty("orgID")]
        [JsonConverter(typeof(ParseStringToLongConverter))]
        public long OrgId { get; set; }

        [JsonProperty("ecn")]
        public Guid Ecn { get; set; }
    }

    public class NameIdPair<T>
    {
        [JsonProperty("name")]
        public T Name { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class Person
    {
        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// Ignore leaves Title out of serialised output when it is null, and skips a null title
        /// when reading.
        /// </summary>
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]

        public string Title { get; set; }
    }

    /// <summary>
    /// Inherits firstName, lastName and title from Person. The matching in BrasaVikAvxUtils reads
    /// Dob as the date of the offset as sent, and UpsertBrasaVikPatient stores Dob and SetupDate
    /// the same way.
    /// </summary>
    public class Patient : Person
    {
        [JsonProperty("ecn")]
        public Guid Ecn { get; set; }

        [JsonProperty("org")]
        public NameIdPair<string> Org { get; set; }

        [JsonProperty("patientID")]
        public string PatientID { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("dob")]
        public DateTimeOffset Dob { get; set; }

        /// <summary>
        /// Read through ParseStringToBoolConverter rather than Newtonsoft's default bool handling.
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(ParseStringToBoolConverter))]
        public bool Status { get; set; }

        [JsonProperty("phoneNumbers")]
        public PhoneNumber[] PhoneNumbers { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("locationID")]
        public string LocationId { get; set; }

        [JsonProperty("clinicalUser")]
        public string ClinicalUser { get; set; }

        [JsonProperty("setupDate")]
        public DateTimeOffset SetupDate { get; set; }

        [JsonProperty("insurers")]
        public Insurer[] Insurers { get; set; }

        [JsonProperty("prescription")]
        public Prescription Prescription { get; set; }

        [JsonProperty("thresholds")]
        public Thresholds Thresholds { get; set; }
    }

    public class PhoneNumber
    {
        [JsonProperty("phoneNumber")]
        public string Number { get; set; }

        [JsonProperty("phoneType")]
        public string PhoneType { get; set; }
    }

    public class Insurer
    {
        [JsonProperty("membershipNumber")]
        public string MembershipNumber { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Both parts may carry a serial. FindPatientToAssociateEcn takes the Device serial first and
    /// the Module serial as fallback.
    /// </summary>
    public class Prescription
    {
        [JsonProperty("module")]
        public Module Module { get; set; }

        [JsonProperty("device")]
        public Device Device { get; set; }
    }

    public class Device
    {
        [JsonProperty("serialNo")]
        public string SerialNo { get; set; }

        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }

        [JsonProperty("deviceTypeDesc")]
        public string DeviceTypeDesc { get; set; }
    }

    public class Module
    {
        [JsonProperty("serialNo")]
        public string SerialNo { get; set; }
    }

    public class Thresholds
    {
        [JsonProperty("leak")]
        public string Leak { get; set; }
    }

    public class Physician
    {
        [JsonProperty("licenseNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string LicenseNumber { get; set; }

        /// <summary>
        /// Nullable, so a null id in the JSON reads as null; with Ignore, it is also dropped from
        /// output when null.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? Id { get; set; }

        [JsonProperty("org")]
        public NameIdPair<string> Org { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public Person Name { get; set; }
    }

    /// <summary>
    /// SessionData stays null when the key is absent or null, and BackfillData treats that as an
    /// empty 90-day window.
    /// </summary>
    public class PatientData
    {
        [JsonProperty("ecn")]
        public Guid Ecn { get; set; }

        [JsonProperty("sessionData")]
        public SessionDatum[] SessionData { get; set; }
    }

    public class SessionDatum
    {
        [JsonProperty("receiptTime")]
        public DateTimeOffset ReceiptTime { get; set; }

        /// <summary>
        /// Its calendar date is the day each compliance row is keyed on, and the earliest one in a
        /// window is passed to CompleteEmptyRecords.
        /// </summary>
        [JsonProperty("sessionDate")]
        public DateTimeOffset SessionDate { get; set; }

        [JsonProperty("deviceID")]
        public DeviceId DeviceId { get; set; }

        [JsonProperty("usage")]
        public Usage Usage { get; set; }

        [JsonProperty("set")]
        public Set Set { get; set; }

        [JsonProperty("clinicalMetrics")]
        public ClinicalMetrics ClinicalMetrics { get; set; }

        [JsonProperty("respEvents")]
        public RespEvents RespEvents { get; set; }

        [JsonProperty("patientInterface")]
        public PatientInterface PatientInterface { get; set; }
    }

    public class ClinicalMetrics
    {
        [JsonProperty("leak")]
        public Metric Leak { get; set; }

        [JsonProperty("SPO2")]
        public Spo2 Spo2 { get; set; }
    }

    /// <summary>
    /// The JSON keys are the numbers 50 and 95, mapped here to named properties; the values stay
    /// strings.
    /// </summary>
    public class Metric
    {
        [JsonProperty("50")]
        public string Percentile50 { get; set; }

        [JsonProperty("95")]
        public string Percentile95 { get; set; }

        [JsonProperty("max")]
        public string Max { get; set; }
    }

    /// <summary>
    /// Inherits the 50, 95 and max keys, so the SPO2 object is read with those plus
    /// minutesBelow88percent.
    /// </summary>
    public class Spo2 : Metric
    {
        [JsonProperty("minutesBelow88percent")]
        [JsonConverter(typeof(ParseStringToDoubleConverter))]
        public double MinutesBelow88Percent { get; set; }
    }

    public class DeviceId
    {
        [JsonProperty("device")]
        public Device Device { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }
    }

    /// <summary>
    /// Every rate stays a string. The compliance import parses AHI and AI with the invariant
    /// culture and skips them when null or empty.
    /// </summary>
    public class RespEvents
    {
        [JsonProperty("AHI")]
        public string Ahi { get; set; }

        [JsonProperty("AI")]
        public string Ai { get; set; }

        [JsonProperty("HI")]
        public string Hi { get; set; }

        [JsonProperty("CAI")]
        public string Cai { get; set; }

        [JsonProperty("OAI")]
        public string Oai { get; set; }

        [JsonProperty("UAI")]
        public string Uai { get; set; }
    }

    public class Set
    {
        [JsonProperty("press")]
        public string Press { get; set; }

        [JsonProperty("EPRType")]
        public string EprType { get; set; }

        [JsonProperty("EPRLevel")]
        public string EprLevel { get; set; }
    }

    public class Usage
    {
        /// <summary>
        /// Not nullable, so a usage object without a duration gives 0. A session with no usage
        /// object gives null through Usage?.Duration.
        /// </summary>
        [JsonProperty("duration")]
        [JsonConverter(typeof(ParseStringToLongConverter))]
        public long Duration { get; set; }

        /// <summary>
        /// Kept as raw strings, with no date or time format applied on reading.
        /// </summary>
        [JsonProperty("maskOn")]
        public string[] MaskOn { get; set; }

        [JsonProperty("maskOff")]
        public string[] MaskOff { get; set; }
    }

    public class PatientInterface
    {
        [JsonProperty("humidifier")]
        public string Humidifier { get; set; }

        [JsonProperty("heatedTube")]
        public string HeatedTube { get; set; }

        [JsonProperty("ambHumidity")]
        [JsonConverter(typeof(ParseStringToLongConverter))]
        public long AmbHumidity { get; set; }
    }
}
