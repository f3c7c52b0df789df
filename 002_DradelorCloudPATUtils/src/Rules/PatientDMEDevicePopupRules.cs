/*
 * Drives a popup form that links a patient record to a home breathing device account at one of two
 * manufacturers. CanDisplay offers only the manufacturers that the patient's office has enabled
 * and picks a default. IsValid checks the fields each manufacturer needs. CanWrite branches on the
 * chosen value, looks the patient up with that manufacturer, deletes the patient's
 * PatientCompliance rows and updates the Patient row directly with SQL. Both write paths return
 * cwError even when the link succeeds, and use ErrorText to carry the outcome message back to the
 * user.
 */
using System;
using System.Collections;
using WAFdbComponents;
using System.Data;
using WAFbizComponents;

using Dradelor.CloudPAT.Utils.BrasaVikAvx;
using Dradelor.CloudPAT.Utils.BrasaVikAvx.Classes;
using Dradelor.CloudPAT.Utils.PhilipsRespironics;

namespace Dradelor.CloudPAT.Utils.Rules
{
    /// <summary>
    /// Form rules for the popup that links a patient to a home breathing device, where "1" selects
    /// Philips Respironics and "2" selects BrasaVik AirView.
    /// </summary>
    public class PatientDMEDevicePopupRules : BusinessRulesBase
    {
        public override CanDisplayEnum CanDisplay(ref dbRecord Record)
        {
            Record.KeepPreviousXsrf = true;
            bool philipsDME = false;
            bool brasavikDME = false;

            // The office flags decide which manufacturers appear. If the query returns no row,
            // both flags stay false and the list is emptied below. If it returns several rows, the
            // last row read wins.
            const string officeQuery = "SELECT IsPhilipsDME, IsBrasaVikDME FROM Office WHERE Office = {0}";
            using (IDataReader reader = CommonDb.ExecuteReader(Record.ConnectionString, String.Format(officeQuery, CommonDb.PrepSQLNull(Record.Fields["Office"].Value))))
            {
                while (reader.Read())
                {
                    philipsDME = (bool)reader["IsPhilipsDME"];
                    brasavikDME = (bool)reader["IsBrasaVikDME"];
                }
            }

            // When both manufacturers are enabled, Philips becomes the default. A value already
            // present is kept in every branch, and OriginalValue is cleared only when a default is
            // filled in.
            if (philipsDME && brasavikDME)
            {
                Record.Fields["DMEDeviceManufacturer"].ValidValues = "1|Philips Respironics,2|BrasaVik AirView";
                if (string.IsNullOrEmpty(Record.Fields["DMEDeviceManufacturer"].Value))
                {
                    Record.Fields["DMEDeviceManufacturer"].OriginalValue = string.Empty;
                    Record.Fields["DMEDeviceManufacturer"].Value = "1";
                }
            }
            else if (philipsDME)
            {
                Record.Fields["DMEDeviceManufacturer"].ValidValues = "1|Philips Respironics";
                if (string.IsNullOrEmpty(Record.Fields["DMEDeviceManufacturer"].Value))
                {
                    Record.Fields["DMEDeviceManufacturer"].OriginalValue = string.Empty;
                    Record.Fields["DMEDeviceManufacturer"].Value = "1";
                }
            }
            else if (brasavikDME)
            {
                Record.Fields["DMEDeviceManufacturer"].ValidValues = "2|BrasaVik AirView";
                if (string.IsNullOrEmpty(Record.Fields["DMEDeviceManufacturer"].Value))
                {
                    Record.Fields["DMEDeviceManufacturer"].OriginalValue = string.Empty;
                    Record.Fields["DMEDeviceManufacturer"].Value = "2";
                }
            }
            else
            {
                // With no manufacturer enabled, both the list and any current value are cleared,
                // so CanWrite will reject the save with its manufacturer message.
                Record.Fields["DMEDeviceManufacturer"].ValidValues = string.Empty;
                Record.Fields["DMEDeviceManufacturer"].Value = string.Empty;
            }


            // Return back.
            if (string.IsNullOrEmpty(Record.Fields["ParentUrl"].Value))
            {
                // The parent URL is built only when none came with the record, from the
                // ParentTable, ParentForm and ParentId request items.
                Record.Fields["ParentUrl"].Value = String.Format("WafForm.aspx?_act=Open&_tab={0}&_for={1}&_pky={2}",
                    CommonWeb.RequestItemAll("ParentTable"),
                    CommonWeb.RequestItemAll("ParentForm"),
                    CommonWeb.RequestItemAll("ParentId"));
            }

			// A patient who is already linked still opens the popup but is shown an instruction
			// that a device is associated.
			if(CommonDefs.StringToBoolean(Record.Fields["IsDMEActive"].Value))
			{
				Record.Instruction = MetastoreStrings.GetMetastoreString("INFO_PAP_ASSOCIATED_ALREADY");
			}

            // ip address restriction
            Dradelor.CloudPAT.Utils.IPAddress.PatientDataRestriction.RestrictPatientRecordByIPAddress(ref Record);

            return base.CanDisplay(ref Record);
        }

        /// <summary>
        /// Philips accepts either name plus birth date or a serial number, and fails only when both
        /// are incomplete. BrasaVik always needs the serial number.
        /// </summary>
        public override bool IsValid(ref dbRecord Record, bool FieldsAreValid)
        {
            // Any manufacturer value other than "1" or "2" skips these checks here and is rejected
            // later in CanWrite.
            if (Record.Fields["DMEDeviceManufacturer"].Value == "1")
            {
                if (String.IsNullOrEmpty(Record.Fields["LastName"].Value) || String.IsNullOrEmpty(Record.Fields["FirstName"].Value) || String.IsNullOrEmpty(Record.Fields["DOB"].Value))
                {
                    if (String.IsNullOrEmpty(Record.Fields["DMEDeviceSerialNumber"].Value))
                    {
                        Record.ErrorText = MetastoreStrings.GetMetastoreString("ERR_CPAP_ENTER_NAME_DOB_SN");
                        FieldsAreValid = false;
                    }
                }
            }
            else if (Record.Fields["DMEDeviceManufacturer"].Value == "2")
            {
                if (String.IsNullOrEmpty(Record.Fields["DMEDeviceSerialNumber"].Value))
                {
                    Record.ErrorText = MetastoreStrings.GetMetastoreString("ERR_CPAP_ENTER_SN");
                    FieldsAreValid = false;
                }
            }

            // The base check receives the local FieldsAreValid flag, which may have been cleared
            // above.
            return base.IsValid(ref Record, FieldsAreValid);
        }

        public override CanWriteEnum CanWrite(ref dbRecord Record, ref bool IsNew)
        {
            if (Record.Fields["DMEDeviceManufacturer"].Value == "1")
            {
                return CanWriteForPhilips(ref Record, ref IsNew);
            }
            else if (Record.Fields["DMEDeviceManufacturer"].Value == "2")
            {
                return CanWriteForBrasaVik(ref Record, ref IsNew);
            }
            else
            {
                // An empty or unknown manufacturer value stops the save with its own message.
                Record.ErrorText = MetastoreStrings.GetMetastoreString("ERR_CPAP_ENTER_MANUFACTURER");
                return CanWriteEnum.cwError;
            }
        }

        /// <summary>
        /// Hands the Philips lookup to PhilipsRespironicsUtils. Because deviceId is passed by ref,
        /// the serial number written to the Patient row is whatever value that call leaves in it.
        /// On failure, the out id is shown as the error text.
        /// </summary>
        private CanWriteEnum CanWriteForPhilips(ref dbRecord Record, ref bool IsNew)
        {
            string deviceId = Record.Fields["DMEDeviceSerialNumber"].Value;

            string philipsRespId;

            if (PhilipsRespironicsUtils.GetAndCheckPatient(Record.ConnectionString, Record.PrimaryKeyValue, Record.Fields["DOB"].Value, Record.Fields["FirstName"].Value, Record.Fields["LastName"].Value, ref deviceId, out philipsRespId))
            {
                // The patient's compliance rows are deleted before the new link is written.
                string deleteQuery = String.Format("DELETE FROM PatientCompliance WHERE Patient = {0}", Record.PrimaryKeyValue);
                CommonDb.ExecuteNonQuery(Record.ConnectionString, deleteQuery);

                // The placeholders are filled out of order: {2} is the patient key and {3} is the
                // serial number.
                string updatePatientQuery = String.Format("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = {0}, DMEDeviceManufacturer = {1}, " +
                                                          "DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = {3} WHERE Patient={2}",
                                                          CommonDb.PrepSQLNull(philipsRespId),
                                                          CommonDb.PrepSQLNull(Record.Fields["DMEDeviceManufacturer"].Value),
                                                          Record.PrimaryKeyValue,
                        /* 3 */ CommonDb.PrepSQLNull(deviceId));

                CommonDb.ExecuteNonQuery(Record.ConnectionString, updatePatientQuery);
            }
            else
            {
                Record.ErrorText = philipsRespId;
            }

            // Returns cwError on both paths. The link has already been written by the queries
            // above, not through the record.
            return CanWriteEnum.cwError;
        }

        /// <summary>
        /// Links a BrasaVik patient in three steps: find them by serial number and birth date,
        /// confirm the last name, then store the link and mark the integration complete.
        /// </summary>
        private CanWriteEnum CanWriteForBrasaVik(ref dbRecord Record, ref bool IsNew)
        {
            DateTime patientBirthDate;
            // The birth date is parsed with the current culture and sent again as yyyy-MM-dd, so a
            // DOB that parses as 4 March 1950 goes out as "1950-03-04". A value that does not
            // parse stops here, before any API call.
            if (!DateTime.TryParse(Record.Fields["DOB"].Value, out patientBirthDate))
            {
                Record.Fields["DOB"].ErrorText = SystemStrings.GetSystemStringLocalized("FIELD_VALIDATIONERROR_DATE", Record.Profile);
                return CanWriteEnum.cwError;
            }

            BrasaVikAvxApi api = new BrasaVikAvxApi();
            SearchResult patient;
            if (!api.GetPatient(Record.Fields["DMEDeviceSerialNumber"].Value, patientBirthDate.ToString("yyyy-MM-dd"), out patient))
            {
                Record.ErrorText = api.LastMessage;
                return CanWriteEnum.cwError;
            }
            else
            {
                //check last name
                Patient patientDetails;
                // A match on serial number and birth date is confirmed by a second call that
                // fetches the patient's details by Ecn. The last name must then match after both
                // sides are lowercased, so "Smith" and "SMITH" agree.
                if (!api.GetPatientDetails(patient.Ecn.ToString(), out patientDetails))
                {
                    Record.ErrorText = api.LastMessage;
                    return CanWriteEnum.cwError;
                }
                else if (Record.Fields["LastName"].Value.ToLower() != patientDetails.LastName.ToLower())
                {
                    Record.ErrorText = MetastoreStrings.GetMetastoreString("ERR_CPAP_LAST_NAME_MISMATCH");
                    return CanWriteEnum.cwError;
                }

                // The database is changed here, before the integrator status is set, so a failure
                // in that last step leaves the link in place.
                string deleteQuery = String.Format("DELETE FROM PatientCompliance WHERE Patient = {0}", Record.PrimaryKeyValue);
                CommonDb.ExecuteNonQuery(Record.ConnectionString, deleteQuery);

                string updatePatientQuery = String.Format("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = {1}, DMEDeviceManufacturer = {2}, DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = {3} WHERE Patient={0}",
                                                          Record.PrimaryKeyValue, CommonDb.PrepSQLNull(patient.Ecn.ToString()), CommonDb.PrepSQLNull(Record.Fields["DMEDeviceManufacturer"].Value), CommonDb.PrepSQLNull(Record.Fields["DMEDeviceSerialNumber"].Value));
                CommonDb.ExecuteNonQuery(Record.ConnectionString, updatePatientQuery);


                //associate the patient with the integrator and send back the message
                try
                {
                    // ErrorText carries the success message. The integrator step only appends
                    // either a problem note with the API message or a closing period.
                    Record.ErrorText = MetastoreStrings.GetMetastoreStringFormat("ERR_CPAP_PATIENT_ASSOCIATED", patient.Ecn.ToString());
                    if (!api.SetIntegratorStatus(patient.Ecn.ToString()))
                    {
                        Record.ErrorText += MetastoreStrings.GetMetastoreStringFormat("ERR_CPAP_BUT_PROBLEM", api.LastMessage);
                    }
                    else
                    {
                        Record.ErrorText += ".";
                    }
                }
                catch (Exception ex) // no exception will stop the association
                {
                    // Any exception in that step rebuilds the message from scratch and adds a note
                    // that integration could not be set. The exception is written to trace rather
                    // than rethrown.
                    Record.ErrorText = MetastoreStrings.GetMetastoreStringFormat("ERR_CPAP_PATIENT_ASSOCIATED", patient.Ecn.ToString());
                    Record.ErrorText += MetastoreStrings.GetMetastoreString("ERR_CPAP_CANNOT_SET_INTEGRATION");
                    WriteExceptionToTrace(ex);
                }


            }
            // Returns cwError on every path, as in CanWriteForPhilips; the Patient row was updated
            // directly above.
            return CanWriteEnum.cwError;
        }

        /// <summary>
        /// Builds one trace entry that holds the outer exception and then each inner exception in
        /// turn, each with its message, source and stack, separated by line breaks.
        /// </summary>
        private static void WriteExceptionToTrace(Exception ex)
        {
            string errorMsg = "Exception: " + ex.Message + ", source: " + ex.Source + ", Stack: " + ex.StackTrace;
            Exception innerException = ex;
            while (innerException.InnerException != null)
            {
                innerException = innerException.InnerException;
                errorMsg += "\r\nInner Exception: " + innerException.Message + ", source: " + innerException.Source + ", Stack: " + innerException.StackTrace;
            }
            System.Diagnostics.Trace.WriteLine(new TraceDataError(errorMsg));
        }
    }
}
