/*
 * Links a BrasaVikPatient record to a Patient by its ECN, refusing when a patient already holds
 * that ECN. One query reads the record and any existing holder. The ECN and serial number then go
 * to BrasaVikAvxUtils, which does the linking and supplies the message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using WAFbizComponents;
using WAFdbComponents;
using CommonObjects;
using Dradelor.CloudPAT.Utils.BrasaVikAvx;
using Dradelor.CloudPAT.Utils.Utils;

namespace Dradelor.CloudPAT.Utils.ObjectActions
{    
    public class BrasaVikPatientActions
    {
        /// <summary>
        /// Refuses when a Patient already carries this record's ECN with DMEDeviceManufacturer = 2.
        /// Otherwise the link is made through BrasaVikAvxUtils and its result is returned. An unknown
        /// record returns false with a message.
        /// </summary>
        public static bool AssignToPatient(string connectionString, int brasaVikPatient, int patient, out string message)
        {
            // The LEFT JOIN keeps the record even when no patient matches, and the CASE turns that
            // missing match into 0.
            using (var reader = CommonDb.ExecuteReader(connectionString, @"SELECT TOP 1
                CASE WHEN P.Patient IS NULL THEN 0 ELSE P.Patient END
            , R.ECN
            , R.SerialNo
                FROM BrasaVikPatient R
                LEFT JOIN Patient P ON P.DMEDevicePatientId = R.ECN AND P.DMEDeviceManufacturer=2" +
                string.Format(@"
                WHERE BrasaVikPatient = {0}", brasaVikPatient)))
            {
                // Only the first row is used, because both branches return; the loop body runs at
                // most once.
                while (reader.Read())
                {
                    var patientExists = reader.GetValueOrDefault<int>(0);

                    if (patientExists == 0)
                    {
                        // This method has no try block, so an ECN that is not a valid GUID, or a
                        // failing query, throws to the caller instead of returning false.
                        var ecn = new Guid(reader.GetValueOrDefault<string>(1));
                        var serialNo = reader.GetValueOrDefault<string>(2);

                        var brasaVikAvxUtils = new BrasaVikAvxUtils();
                        return brasaVikAvxUtils.AssociateEcnWithPatient(ecn, serialNo, patient.ToString(), out message);
                    }

                    message = "This ECN is already assigned to a patient, and cannot be assigned to another.";
                    return false;
                }
            }

            message = "No such RedMed Patient found";
            return false;
        }
    }
}
