/*
 * Drives the BrasaVik patient lookup page. Before the search form shows, the ECN field is filled
 * from a local BrasaVikPatient key or from a request value. When the search runs with an ECN, the
 * patient is fetched from the AVX service, written to the BrasaVikPatient table, and the result
 * URL is pointed either at the matching Patient record or at a prefilled new-patient form. Every
 * CanExecute path ends in the CSV clean-up rules of the base class, so export handling still
 * applies. AVX failures and a missing serial are reported through Find.Instruction, and the search
 * is still handed to the base rules.
 */
using System;
using System.Web;
using WAFdbComponents;
using System.Data;
using CommonObjects.Data;



using Dradelor.CloudPAT.Utils.Utils;
using Dradelor.CloudPAT.Utils.BrasaVikAvx;



namespace Dradelor.CloudPAT.Utils.Rules
{
    /// <summary>
    /// Business rules class for search
    /// </summary>
    /// 
    public class BrasaVikPatientSearchRules : CSVCleanUpRules
    {
        /// <summary>
        /// Fills the ECN search field from a BrasaVikPatient key passed as _pky, then lets an
        /// explicit _ecn override it; any failure blocks the search page with "Invalid parameters".
        /// </summary>
        public override CanDisplaySearchEnum CanDisplaySearch( ref dbFind Find )
        {
            
            try
            {
                // The key lookup runs first so that an explicit _ecn on the next line wins when
                // both are present; with neither, the field keeps whatever value the search
                // definition gave it.
                SetSearchFieldByPky( ref Find, "ECN" );

                SetSearchField( ref Find, "ECN", "_ecn" );

                // An optional _msg request value, when non-empty, replaces the instruction text
                // shown with the search form.
                string msg = CommonWeb.RequestItemAll( "_msg" );
                if ( !string.IsNullOrEmpty( msg ) )
                    Find.Instruction = msg;
            }
            catch ( System.Exception )
            {
                // Any exception from the request reads or the ECN lookup ends up here, for example
                // a database error in SetSearchFieldByPky; the page then shows this message
                // instead of the form.
                Find.ResultEmptyMessage = "Invalid parameters";
                return CanDisplaySearchEnum.CantDisplaySearch;
            }

            return base.CanDisplaySearch( ref Find );
        }

        /// <summary>
        /// Routes the search. With no ECN it only flags the field on the ECN-specific search and
        /// passes on to the base rules; with an ECN it runs the AVX fetch and upsert in
        /// CanExecuteByECN.
        /// </summary>
        public override CanExecuteEnum CanExecute( ref dbFind Find )
        {
            if ( string.IsNullOrEmpty( Find["ECN"].Value ) )
            {
                // Only the search definition with this exact name gets the required-field error;
                // other searches using these rules go on with an empty ECN unflagged.
                if ( Find.SearchName == "BrasaVikPatientSearchByECN" )
                    Find.Fields["ECN"].ErrorText = "ECN is required.";
                return base.CanExecute( ref Find );
            }

            return CanExecuteByECN( ref Find );
        }


        #region Private members

        /// <summary>
        /// Fetches the patient from the AVX service, upserts it into BrasaVikPatient, then points the
        /// result either at the existing Patient record or at a new-patient form prefilled from the
        /// BrasaVik row.
        /// </summary>
        private CanExecuteEnum CanExecuteByECN( ref dbFind Find )
        {
            // A new API client is created per call; its LastMessage supplies the failure text used
            // just below.
            BrasaVikAvxApi api = new BrasaVikAvxApi();

            Dradelor.CloudPAT.Utils.BrasaVikAvx.Classes.Patient brasavikPatient;
            // When AVX returns no patient for the ECN, nothing is written to the database, and the
            // search continues with the AVX message as its instruction.
            if ( !api.GetPatientDetails( Find["ECN"].Value, out brasavikPatient ) )
            {
                Find.Instruction = api.LastMessage;
                return base.CanExecute( ref Find );
            }

            string serial = string.Empty;
            // A missing prescription, or one with neither a Device nor a Module, leaves no place
            // to take a serial from, so the patient is not stored.
            if ( ( brasavikPatient.Prescription == null ) || ( ( brasavikPatient.Prescription.Device == null ) && ( brasavikPatient.Prescription.Module == null ) ) )
            {
                // there is no default serial in AVX because there is no device assigned to this customer
                
                Find.Instruction = "brasaVikPatient found for ECN " + Find["ECN"].Value + " but not retrieved, as no serial number included in AVX";
                return base.CanExecute( ref Find );
                    
            }

            // The Device serial wins over the Module serial, and a Device with an empty SerialNo
            // falls through to the Module: Device SerialNo "" with Module SerialNo "M1" gives
            // serial "M1". If both are empty, the else branch below rejects the patient.
            if ( ( brasavikPatient.Prescription.Device != null ) && ( !string.IsNullOrEmpty( brasavikPatient.Prescription.Device.SerialNo ) ) )
            {
                serial = brasavikPatient.Prescription.Device.SerialNo;
            }
            else if ( ( brasavikPatient.Prescription.Module != null ) && ( !string.IsNullOrEmpty( brasavikPatient.Prescription.Module.SerialNo ) ) )
            {
                serial = brasavikPatient.Prescription.Module.SerialNo;
            }
            else
            {
                // there is no default serial in AVX because there is no device assigned to this customer
                
                Find.Instruction = "brasaVikPatient found for ECN " + Find["ECN"].Value + " but not retrieved, as no serial number included in AVX";
                return base.CanExecute( ref Find );
                    
            }

            

            // update db

            CommonDb.ExecuteScalar( Find.ConnectionString,
                                    "EXEC sp_UpsertBrasaVikPatient     " +
                                    CommonDb.PrepSQLNull( brasavikPatient.Ecn.ToString() ) + "   , " +
                                    CommonDb.PrepSQLNull( brasavikPatient.Org.Name ) + "   , " +
                                    CommonDb.PrepSQLNull( brasavikPatient.FirstName ) + "   , " +
                                    CommonDb.PrepSQLNull( brasavikPatient.LastName ) + "   , " +
                                    CommonDb.PrepSQLNull( brasavikPatient.Email ) + "   , " +
                                    CommonDb.PrepSQLNull( brasavikPatient.Dob.ToString( "yyyy-MM-dd" ) ) + "   , " +
                                    CommonDb.PrepSQLNull( brasavikPatient.SetupDate.ToString( "yyyy-MM-dd" ) ) + "   , " +
                                    CommonDb.PrepSQLNull( serial ) + "   , " +
                                    CommonDb.PrepSQLIntNull( Find.Profile["LOGIN"] ) );

            // Patient is 0 when no Patient row is linked to this ECN for the BrasaVik manufacturer,
            // which selects the prefill branch below.
            using ( IDataReader reader = CommonDb.ExecuteReader(
                Find.ConnectionString,
                "SELECT TOP 1       " +
                "CASE WHEN P.Patient IS NULL THEN 0 ELSE P.Patient END " +
                "     , R.BrasaVikPatient" +
                "     , R.LastName" +
                "     , R.FirstName" +
                "     , R.DOB" +
                "     , R.Email" +
                "  FROM BrasaVikPatient R " +
                "    LEFT JOIN Patient P ON P.DMEDevicePatientId = R.ECN AND P.DMEDeviceManufacturer=" + (int)Manufacturer.BrasaVik + " WHERE ECN = " + CommonDb.PrepSQLNull( Find["ECN"].Value ) ) )
            {
                // TOP 1 limits the loop to at most one row, so the URL is changed at most once; if
                // no BrasaVikPatient row matches the ECN, the URL is left as it was.
                while ( reader.Read() )
                {
                    int ppky = NullSafeGetter.GetValueOrDefault<int>(reader, 0);
                    if (ppky == 0)
                    {
                        // The prefill values are appended to the existing ResultNavigateURL, so
                        // that URL must already carry a query string. _fky carries the
                        // BrasaVikPatient key, and names and email are URL-encoded so that spaces
                        // or & cannot break the query.
                        Find.ResultNavigateURL += string.Format("&_fky={0}", NullSafeGetter.GetValueOrDefault<int>(reader, 1));
                        Find.ResultNavigateURL += "&_ln=" + HttpUtility.UrlEncode(NullSafeGetter.GetValueOrDefault<string>(reader, 2));
                        Find.ResultNavigateURL += "&_fn=" + HttpUtility.UrlEncode(NullSafeGetter.GetValueOrDefault<string>(reader, 3));
                        // DOB is not encoded because the yyyy-MM-dd form needs none. A NULL DOB
                        // makes ?. yield null, which concatenates as empty and leaves "&_dob="
                        // with no value.
                        Find.ResultNavigateURL += "&_dob=" + NullSafeGetter.GetValueOrDefault<DateTime?>(reader, 4)?.ToString("yyyy-MM-dd");
                        Find.ResultNavigateURL += "&_email=" + HttpUtility.UrlEncode(NullSafeGetter.GetValueOrDefault<string>(reader, 5));
                    }
                    else
                    {
                        // A linked patient replaces the whole URL instead of appending to it,
                        // opening the admin patient details form for that key; for example, ppky
                        // 42 ends the URL with _ppky=42.
                        Find.ResultNavigateURL = string.Format("wafForm.aspx?_act=Open&_tab=Patient&_for=PatientDetailsAdmin&_ppky={0}", ppky);
                    }
                }
            }

            return base.CanExecute( ref Find );
        }

        /// <summary>
        /// Copies a request parameter into a search field. An empty parameter, or a field the
        /// search does not define, leaves the field untouched, so an absent _ecn never clears a
        /// value set from _pky.
        /// </summary>
        private void SetSearchField( ref dbFind Find, string fieldName, string paramName )
        {
            string paramValue = CommonWeb.RequestItemAll( paramName );
            if ( ( string.IsNullOrEmpty( paramValue ) ) || ( !Find.Fields.Contains( fieldName ) ) )
                return;

            Find.Fields[fieldName].Value = paramValue;
        }

        /// <summary>
        /// Resolves a local BrasaVikPatient key taken from _pky to its ECN and writes it into the
        /// named field; nothing happens when _pky is empty or the field is missing.
        /// </summary>
        private void SetSearchFieldByPky( ref dbFind Find, string fieldName )
        {
            string pky = CommonWeb.RequestItemAll( "_pky" );
            if ( ( string.IsNullOrEmpty( pky ) ) || ( !Find.Fields.Contains( fieldName ) ) )
                return;

            // Returns null into the field when no BrasaVikPatient row has this key.
            Find.Fields[fieldName].Value = (string)CommonDb.ExecuteScalar( Find.ConnectionString,
                                                                           "SELECT ECN " +
                                                                           " FROM BrasaVikPatient WHERE BrasaVikPatient = " + CommonDb.PrepSQLIntNull( pky ) );
        }

        #endregion
    }
}
