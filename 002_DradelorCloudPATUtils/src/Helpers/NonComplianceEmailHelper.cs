/*
 * Decides for each patient whether a non-compliance email may be sent, and sends it from the
 * patient's office template. Patient values go into the shared fields dictionary in one of two
 * ways: the dbRecord constructor fills it for a single patient, and PostProcessResults fills it
 * for each ROW of a find result. SendNonComplianceEmail then reads that dictionary together with
 * optOut, role and lastSent. It runs its checks in a fixed order and stores the outcome in Result
 * and ResultMessage. In bulk mode one instance is reused for every row: outcomes are tallied by
 * ResultType and passed along in a redirect URL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using Dradelor.CloudPAT.Utils.Models;
using Dradelor.CloudPAT.Utils.Utils;
using Newtonsoft.Json;
using WAFdbComponents;
using IDataRecord = System.Data.IDataRecord;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// A helper for sending the non-compliance email.  Flow is:
    /// 
    /// For specific patient
    ///     * Populate patient fields --> SendNonComplianceEmail()
    ///         * Get compliance metrics
    ///         * Validate data
    ///         * Get email template
    ///         * Build email with custom fields
    ///         * Send email
    ///         * Save email timestamp
    /// For multiple patients
    ///     * dbFind <-- PostProcessResults()
    ///         * Loop through each patient
    ///         * Populate patient fields --> SendNonComplianceEmail()
    /// </summary>
    public class NonComplianceEmailHelper : DbFindResultsHelper
    {
        #region Fields

        /// <summary>
        /// Set by either the record constructor or PostProcessResults; the default constructor
        /// leaves it null until PostProcessResults runs.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Per-patient values keyed by name. SendNonComplianceEmail also passes them to
        /// ReplaceTokens on the template body.
        /// </summary>
        private Dictionary<string, string> fields = new Dictionary<string, string>();
        private bool optOut;
        private string role;
        /// <summary>
        /// DateTime.MinValue stands for never sent.
        /// </summary>
        private DateTime lastSent;

        #endregion

        #region Properties

        /// <summary>
        /// Every return path of SendNonComplianceEmail sets this and Result together.
        /// </summary>
        public string ResultMessage { get; private set; }

        public ResultType Result { get; private set; }

        /// <summary>
        /// PostProcessResults uses (int)Result as an index into a nine-slot array, so the order and
        /// count of these members must stay in step with that array.
        /// </summary>
        public enum ResultType
        {
            SENT,
            NO_EMAIL,
            OPTED_OUT,
            MISSING_FIRST_NAME_OR_PREFIX,
            NO_COMPLIANCE_DATA,
            FEWER_THAN_30_DAYS,
            FEWER_THAN_10_DAYS_UNDER_FOUR_HOURS,
            EMAIL_SENT_RECENTLY,
            SYSTEM_ERROR
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public NonComplianceEmailHelper()
        {
        }

        /// <summary>
        /// Create a NonComplianceEmailHelper for the specified patient record.  Call SendNonComplianceEmail() to send the email.
        /// The patient's compliance metrics are taken from the record.
        /// </summary>
        /// <param name="record">The patient record</param>
        public NonComplianceEmailHelper(dbRecord record)
        {
            connectionString = record.ConnectionString;
            // Lower-cased so it can match "provider" when the sender address is chosen.
            role = record.Profile["ROLE_NAME"].ToLower();
            fields.Add("Patient", record.PrimaryKeyValue);
            fields.Add("Office", record.Fields["Office"].Value);
            fields.Add("Prefix", record.Fields["NamePrefix"].Value);
            fields.Add("FirstName", record.Fields["FirstName"].Value);
            fields.Add("MiddleInitial", record.Fields["MiddleInitial"].Value);
            fields.Add("LastName", record.Fields["LastName"].Value);
            fields.Add("Suffix", record.Fields["NameSuffix"].Value);
            fields.Add("Email", record.Fields["Email"].Value);
            fields.Add("OfficeName", record.Fields["Office"].DisplayValue);
            fields.Add("UserFullName", record.Profile["FULLNAME"]);
            fields.Add("UserEmail", record.Profile["LOGINEMAIL"]);
            // The record already carries the compliance metrics, so SendNonComplianceEmail skips
            // loading PatientComplianceData for this path.
            fields.Add("DaysOver4Hours", record.Fields["DaysOver4HoursLast30Days"].Value);
            fields.Add("UsageHours", record.Fields["AvgUsageHoursLast30Days"].Value);
            fields.Add("StartDate", record.Fields["ComplianceGroup_StartOf30DayPeriod"].Value);
            fields.Add("EndDate", record.Fields["ComplianceGroup_LastConnectionDate"].Value);
            // Only the exact value "1" counts as opted out.
            optOut = record.Fields["IsOptOutNotification"].Value == "1";
            string lastSentString = record.Fields["LastSentNonComplianceEmail"].DisplayValue;
            // An empty value becomes MinValue, which passes any minimum-days check. A non-empty
            // value must match FIELD_DISPLAYFORMAT_DATETIME exactly, or ParseExact throws a
            // FormatException out of the constructor.
            lastSent = String.IsNullOrEmpty(lastSentString) ? DateTime.MinValue : DateTime.ParseExact(lastSentString, SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATETIME"), CultureInfo.InvariantCulture);
        }

        #endregion

        #region Post-process bulk results

        /// <summary>
        /// Post-process the find results (i.e. data to send emails)
        /// </summary>
        /// <param name="find">The dbFind object</param>
        /// <param name="doc">The resulting XML document</param>
        public override void PostProcessResults(ref dbFind find, ref XmlDocument doc)
        {
			// One counter per ResultType member, indexed by its integer value.
			int[] counters = new int[9]; // enum count
            connectionString = find.ConnectionString;
            role = find.Profile["ROLE_NAME"].ToLower();
            XmlNodeList rows = doc.GetElementsByTagName("ROW");
            foreach (XmlElement row in rows)
            {
                // Clearing is required: Add throws on a duplicate key. Metric keys left over from
                // an earlier row would also make SendNonComplianceEmail skip loading this
                // patient's own data.
                fields.Clear();
                IEnumerable<XmlElement> cols = row.GetElementsByTagName("COL").Cast<XmlElement>();
                fields.Add("Patient", row.GetAttribute("PKEY")); // saving PKEY to save having to find it again
                // Note that "Office" takes the OfficeId column while "OfficeName" takes the Office
                // column. First() throws InvalidOperationException if a named column is missing
                // from the row.
                fields.Add("Office", cols.Where(e => e.GetAttribute("NAME") == "OfficeId").First().InnerText);
                fields.Add("Prefix", cols.Where(e => e.GetAttribute("NAME") == "NamePrefix").First().InnerText);
                fields.Add("FirstName", cols.Where(e => e.GetAttribute("NAME") == "FirstName").First().InnerText);
                fields.Add("MiddleInitial", cols.Where(e => e.GetAttribute("NAME") == "MiddleInitial").First().InnerText);
                fields.Add("LastName", cols.Where(e => e.GetAttribute("NAME") == "LastName").First().InnerText);
                fields.Add("Suffix", cols.Where(e => e.GetAttribute("NAME") == "NameSuffix").First().InnerText);
                fields.Add("Email", cols.Where(e => e.GetAttribute("NAME") == "Email").First().InnerText);
                fields.Add("OfficeName", cols.Where(e => e.GetAttribute("NAME") == "Office").First().InnerText);
                fields.Add("UserFullName", find.Profile["FULLNAME"]);
                fields.Add("UserEmail", find.Profile["LOGINEMAIL"]);
                optOut = cols.Where(e => e.GetAttribute("NAME") == "IsOptOutNotification").First().InnerText == "1";
                string lastSentString = cols.Where(e => e.GetAttribute("NAME") == "LastSentNonComplianceEmail").First().InnerText;
                lastSent = String.IsNullOrEmpty(lastSentString) ? DateTime.MinValue : DateTime.ParseExact(lastSentString, SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATETIME"), CultureInfo.InvariantCulture);
                // No metric keys are added here, so SendNonComplianceEmail loads them through
                // PatientComplianceData for each row.
                SendNonComplianceEmail();
                counters[(int)Result]++;
                if (Result == ResultType.SYSTEM_ERROR)
                {
                    // Processing stops at the first system error, so later rows are neither
                    // processed nor counted.
                    break;
                }
            }

            // we have to redirect the user BEFORE this DbFindResultsHelper.PostProcessResults() is called, so we insert it into the XML document
            XmlNode redirect = doc.CreateNode(XmlNodeType.Element, "REDIRECT", null);
            // The counters are serialized as a JSON array in enum order; for example,
            // [3,1,0,0,0,0,0,0,0] means three sent and one with no email.
            redirect.InnerText = find.ResubmitSearchURL + "&_nceres=" + JsonConvert.SerializeObject(counters);
            XmlNode page = doc.SelectSingleNode("//PAGE");
            XmlNode profile = doc.SelectSingleNode("//Profile");
            // REDIRECT is placed just before the Profile node inside PAGE; if no Profile node
            // exists, InsertBefore receives null and appends it at the end of PAGE.
            page.InsertBefore(redirect, profile);
            base.PostProcessResults(ref find, ref doc);
        }

        #endregion

        /// <summary>
        /// If possible for the specified patient, completes all required steps to send the non-compliance email.
        /// </summary>
        /// <returns>True if the email was sent.  If false, check the Result property (and optionally ResultMessage) for the reason.</returns>
        public bool SendNonComplianceEmail()
        {
            // The checks run cheapest first: email, opt-out, name, compliance data, 30-day
            // history, usage threshold, then the template and recency checks. Each failure sets
            // Result and returns before any later check runs.
            if (String.IsNullOrEmpty(fields["Email"]))
            {
                Result = ResultType.NO_EMAIL;
                ResultMessage = "No email address found for this patient. Please complete the address and try again.";
                return false;
            }

            if (optOut)
            {
                Result = ResultType.OPTED_OUT;
                ResultMessage = "This patient has opted out of receiving notifications.";
                return false;
            }

            // Either a first name or a prefix is enough for a salutation.
            if (String.IsNullOrEmpty(fields["FirstName"]) && String.IsNullOrEmpty(fields["Prefix"]))
            {
                Result = ResultType.MISSING_FIRST_NAME_OR_PREFIX;
                ResultMessage = "Please complete either prefix or first name.";
                return false;
            }

            // The record constructor supplies the metrics already, while the bulk path does not,
            // so only the bulk path loads them here.
            if (!fields.ContainsKey("DaysOver4Hours"))
            {
                // only instantiate a PatientComplianceData object if we don't already have what we need
                var data = new PatientComplianceData(fields["Patient"]);

                if (!data.HasComplianceData)
                {
                    Result = ResultType.NO_COMPLIANCE_DATA;
                    ResultMessage = "This patient has no compliance data.";
                    return false;
                }
                // LoadComplianceMetrics must run before the metric properties below are read.
                data.LoadComplianceMetrics();
                fields.Add("DaysOver4Hours", data.DaysOver4HoursLast30Days);
                fields.Add("UsageHours", data.AvgUsageHoursLast30Days);
                fields.Add("StartDate", data.StartOf30DayPeriod.ToString(SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATE")));
                fields.Add("EndDate", data.LastComplianceDate.ToString(SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATE")));
            }
            
            // "N/A" marks a patient without 30 days of data.
            if (fields["DaysOver4Hours"] == "N/A")
            {
                Result = ResultType.FEWER_THAN_30_DAYS;
                ResultMessage = "There need to be 30 days of compliance data to send this email.";
                return false;
            }

            // Out of 30 days, 21 or more days over 4 hours leaves at most 9 days under, which is
            // fewer than 10. For example, 20 days over leaves 10 days under, so the email
            // proceeds. A non-numeric value throws a FormatException here, before the try blocks.
            if (Int32.Parse(fields["DaysOver4Hours"]) >= 21)
            {
                Result = ResultType.FEWER_THAN_10_DAYS_UNDER_FOUR_HOURS;
                ResultMessage = "There need to be at least 10 days on which there were fewer than 4 hours of usage to send this email.";
                return false;
            }

            // The template query is formatted with "1" and the patient's office id.
            String sendSql = MetastoreStrings.GetMetastoreStringFormat("sqlGetNotificationTemplate", "1", fields["Office"]);
            try
            {
                using (IDataReader noncReader = CommonDb.ExecuteReader(connectionString, sendSql))
                {
                    if (noncReader.Read())
                    {
                        int minDays = noncReader.GetValueOrDefault<int>("MinDaysBetweenMessages");
                        // Only whole dates are compared. With minDays 7, an email sent 3 days ago
                        // is blocked, while one sent 7 days ago gives lastSent+7 equal to today,
                        // which is not greater, so it is sent.
                        if (lastSent.Date.AddDays(minDays) > DateTime.Now.Date)
                        {
                            Result = ResultType.EMAIL_SENT_RECENTLY;
                            ResultMessage = "Email was sent on " + lastSent.ToString(SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATE")) + ", fewer than " + minDays + " days ago.";
                            return false;
                        }
                        try
                        {
                            // Providers send from their own login email; every other role sends
                            // from the configured WAFEMAILPAGE_FROMHOST address.
                            String fromEmail = role == "provider" ? fields["UserEmail"] :
                                                                    ConfigValues.ApplicationSettings.GetSetting("WAFEMAILPAGE_FROMHOST");
                            CommonWeb.SendEmailWithWAFDefaults(fromEmail, fields["Email"], "", "", noncReader.GetValueOrDefault<string>("Subject"), noncReader.GetValueOrDefault<string>("Body").ReplaceTokens(fields), false, null, null, fromEmail);
                            Result = ResultType.SENT;
                            ResultMessage = "Email was sent to " + fields["Email"];
                            try
                            {
                                // This stamp feeds the next recency check through lastSent.
                                CommonDb.ExecuteNonQuery(connectionString, MetastoreStrings.GetMetastoreStringFormat("sqlUpdateLastSentNonComplianceEmail", fields["Patient"]));
                            }
                            catch (Exception e)
                            {
                                // At this point the email has already gone out but Result is still
                                // SYSTEM_ERROR. In bulk mode this ends the loop, and because the
                                // stamp is missing, the recency check will not stop a later
                                // resend.
                                Result = ResultType.SYSTEM_ERROR;
                                ResultMessage = ResultMessage + ", but the system failed to update the last sent date in the patient record. " + e.Message;
                                return false;
                            }
                            return true;
                        }
                        catch (Exception e)
                        {
                            // Covers failures while building or sending the email, before anything
                            // was recorded as sent.
                            Result = ResultType.SYSTEM_ERROR;
                            ResultMessage = e.Message;
                            return false;
                        }
                    }
                    else
                    {
                        // No template row exists for this office.
                        Result = ResultType.SYSTEM_ERROR;
                        ResultMessage = "Problem reading notification template for non-compliance email - contact system administrator.";
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures from running the template query or reading its result.
                Result = ResultType.SYSTEM_ERROR;
                ResultMessage = "Problem reading notification template for non-compliance email - contact system administrator.  " + e.Message;
                return false;
            }
        }
    }
}
