/*
 * Loads a CSV of names and dates of birth and tries to link each person to a single patient record
 * and a DME device. For each row it queries patients by date of birth and last name, then keeps
 * the rows whose first name matches. Exactly one match with no device already linked goes to the
 * association step, which clears the patient's compliance data and stores the device fields. Every
 * row produces one result line and adds to exactly one of Succeeded or Failed. ProcessAll returns
 * all result lines as CSV text with a header.
 */
using Dradelor.CloudPAT.Utils.PhilipsRespironics;
using Dradelor.CloudPAT.Utils.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using WAFdbComponents;
using static WAFdbComponents.CommonDb;

namespace Dradelor.CloudPAT.Utils.CSVLoaders
{
    public class PhilipsLoader : CSVLoader
    {
        private string connectionString;
        /// <summary>
        /// This value is written unquoted into the UPDATE as the patient's DMEDeviceManufacturer.
        /// </summary>
        private const string dmeManufacturer = "1";

        /// <summary>
        /// Results and counters are never reset, so calling ProcessAll again adds to them.
        /// </summary>
        public int Failed { get; private set; } = 0;
        public int Succeeded { get; private set; } = 0;

        private class ResultCSV
        {
            public string Name { get; set; }
            public string DOB { get; set; }
            public string Office { get; set; }
            public string ChartID { get; set; }
            public string UID { get; set; }
            public string Result { get; set; }
            public string DeviceSerialNo { get; set; }

            public override string ToString()
            {
                // Empty fields leave nothing between the commas; for example, a row without a
                // serial number ends with a trailing comma.
                return Delimit(Name) + "," + Delimit(DOB)
                    + "," + Delimit(Office) + "," + Delimit(ChartID)
                    + "," + Delimit(UID) + "," + Delimit(Result)
                    + "," + Delimit(DeviceSerialNo);
            }

            public static string Header()
            {
                return "\"Name\",\"Date of Birth\",\"Office\",\"Patient ID\",\"UID\",\"Result\",\"Device Serial Number\"";
            }

            private string Delimit(string value)
            {
                // Null or empty gives an empty field with no quotes.
                return (!string.IsNullOrEmpty(value)) ? "\"" + value + "\"" : string.Empty;
            }
        }

        private List<ResultCSV> resultCSV = new List<ResultCSV>();

        public PhilipsLoader(string connectionString)
            : base(new List<CSVColumn> {
                new CSVColumn("Name"
                             , @"^[0-9a-zA-Z_\-\.'() ]{1,15},[ ]*[0-9a-zA-Z_\-\.'() ]{1,15}$"
                             , "last name (up to 15 characters), first name (up to 15 characters)", isMandatory: true),
                new CSVColumn("Date of Birth", "{DATE}", "date in system format", isMandatory: true)


            },0,false)
        {
            this.connectionString = connectionString;
        }

        public string ProcessAll()
        {
            for (int i = 0; i < RowCount; i++)
            {
                // Each row is handled on its own; a failure is written to that row's result and
                // does not stop the loop.
                ProcessPatient(i);
            }

            return GetResultFileContent();
        }

        private void ProcessPatient(int i)
        {
            var result = new ResultCSV();
            result.DOB = GetCell(i, "Date of Birth");
            result.Name = GetCell(i, "Name");

            // The query narrows by date of birth and last name only; the first name is compared in
            // code below.
            var sql = @"SELECT Patient, FirstName, Office, ChartID, DMEDevicePatientId FROM Patient
                WHERE DOB = {0} AND LastName = {1}";

            try
            {
                using (var reader = CommonDb.ExecuteReader(connectionString, string.Format(sql, PrepSQLDateNull(result.DOB), PrepSQLNull(GetLastName(result.Name)))))
                {
                    var counter = 0;
                    var uid = string.Empty;
                    var officeNo = string.Empty;
                    var chartId = string.Empty;
                    var deviceId = string.Empty;

                    while (reader.Read())
                    {
                        var firstName = reader.GetValueOrDefault<string>("FirstName");

                        // Both sides are lowercased and trimmed. If Name has no comma,
                        // GetFirstName returns null and this call throws, and the outer catch
                        // records the message as the row's result.
                        if ((firstName != null) && (firstName.ToLower().Trim() == GetFirstName(GetCell(i, "Name")).ToLower().Trim()))
                        {
                            // The counter counts matching rows, and the values of the last match
                            // are kept.
                            counter++;
                            uid = reader.GetValueOrDefault<int>("Patient").ToString();
                            officeNo = reader.GetValueOrDefault<int>("Office").ToString();
                            chartId = reader.GetValueOrDefault<string>("ChartID");
                            deviceId = reader.GetValueOrDefault<string>("DMEDevicePatientId");
                        }
                    }

                    // Only a single first-name match proceeds; none and several are reported
                    // separately.
                    if (counter == 1 && !string.IsNullOrEmpty(uid))
                    {
                        result.UID = uid;
                        result.Office = officeNo;
                        result.ChartID = chartId;

                        // Only a patient with no DMEDevicePatientId yet is associated.
                        if (string.IsNullOrEmpty(deviceId))
                        {
                            AssociatePhilipsWithPatient(ref result);
                        }
                        else
                        {
                            result.Result = @"Patient found, but it is already connected to a DME device.";
                            this.Failed++;
                        }
                    }
                    else if (counter == 0)
                    {
                        result.Result = @"No patient found in CP.";
                        this.Failed++;
                    }
                    else
                    {
                        result.Result = @"Multiple patients found - no PAP was searched.";
                        this.Failed++;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Result = ex.Message;
                this.Failed++;
            }

            // Every row adds exactly one result, in row order, whatever the outcome.
            this.resultCSV.Add(result);
        }

        private void AssociatePhilipsWithPatient(ref ResultCSV result)
        {
            var reusingDeviceSerialNumber = string.Empty;
            var newDevicePatientId = string.Empty;
            try
            {
                // On false, newDevicePatientId holds the reason, which becomes the row's result.
                // On true it holds the new device patient id, and the serial number may have been
                // filled in.
                if (!PhilipsRespironicsUtils.GetAndCheckPatient(connectionString,
                                                                result.UID, result.DOB,
                                                                GetFirstName(result.Name), GetLastName(result.Name),
                                                                ref reusingDeviceSerialNumber, out newDevicePatientId))
                {
                    result.Result = newDevicePatientId;
                    this.Failed++;
                    return;
                }

                // delete existing compliance data of the patient
                var sql = string.Format("DELETE FROM PatientCompliance WHERE Patient = {0}", result.UID);
                ExecuteNonQuery(this.connectionString, sql);

                // store the device info on the patient
                sql = string.Format("UPDATE Patient SET IsDMEActive = 1, DMEDevicePatientId = {0}, DMEDeviceManufacturer = {1}, DMEDeviceLastConnectionDate = GETDATE(), DMEDeviceSerialNumber = {3} WHERE Patient={2}",
                    PrepSQLNull(newDevicePatientId), dmeManufacturer, result.UID, PrepSQLNull(reusingDeviceSerialNumber));
                ExecuteNonQuery(this.connectionString, sql);

                // The serial number from the check call is reported in the result file.
                result.DeviceSerialNo = reusingDeviceSerialNumber;
                result.Result = @"Success";
                this.Succeeded++;
            }
            catch (Exception ex)
            {
                result.Result = ex.Message;
                this.Failed++;
            }
        }

        private string GetFirstName(string name)
        {
            // For "X, Y" this returns "Y". With more commas, only the second part is taken; for
            // example, "A,B,C" gives "B".
            if (string.IsNullOrEmpty(name) || !name.Contains(","))
            {
                return null;
            }

            return name.Split(',')[1].Trim();
        }

        private string GetLastName(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.Contains(","))
            {
                // A name without a comma is used whole as the last name.
                return name;
            }

            // The last name is not trimmed, so "X , Y" gives "X " with a trailing space.
            return name.Split(',')[0];
        }


        #region Write CSV
        private string GetResultFileContent()
        {
            var builder = new StringBuilder();
            // The header comes first, then one line per result in processing order.
            builder.AppendLine(ResultCSV.Header());

            foreach (var result in resultCSV)
            {
                builder.AppendLine(result.ToString());
            }

            return builder.ToString();
        }
        #endregion
    }
}
