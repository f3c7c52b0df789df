/*
 * Handles the office list search. A "startcompliancebatch" action runs the compliance batch and
 * goes straight to the base rule. Otherwise, a numeric PhilipsCompany field limits the search to
 * that company. On "refresh", if the company has a stored access key, the company's offices are
 * replaced with a list fetched from the remote API. IsValid requires a company value before a
 * refresh.
 */
using Dradelor.CloudPAT.Utils.DataAccess;
using Dradelor.CloudPAT.Utils.PhilipsRespironics;
using System;
using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class PhilipsOfficeSearchRule : SearchRulesBase
    {
        public override CanExecuteEnum CanExecute(ref dbFind Find)
        {
            string action = CommonWeb.RequestItemAll("_ean");
            if (action.ToLower() == "startcompliancebatch")
            {
                PhilipsRespironicsAPI.RunPatientComplianceBatch();
                // Returning here skips the company filter and the refresh.
                return base.CanExecute(ref Find);
            }

            string philipsCompanyID = Find.Fields["PhilipsCompany"].Value;
            long companyNumber;
            // The value is trimmed before parsing. "12" adds " PhilipsCompany = 12", or " AND
            // PhilipsCompany = 12" after an existing clause. A non-numeric value adds no filter
            // and causes no refresh.
            if (string.IsNullOrEmpty(philipsCompanyID.Trim()) == false && long.TryParse(philipsCompanyID.Trim(), out companyNumber))
            {
                Find.AdditionalWhereClause = string.IsNullOrEmpty(Find.AdditionalWhereClause) ? string.Format(" PhilipsCompany = {0}", companyNumber) :
                                             Find.AdditionalWhereClause + string.Format(" AND PhilipsCompany = {0}", companyNumber);

                //See if there is an access key available for the selected company
                string sql = string.Format("SELECT TOP(1) AccessKey FROM PhilipsCompany WHERE PhilipsCompany = {0}", companyNumber);
                // The null-conditional turns a missing company row into null, which then skips the
                // refresh.
                string companyAccessKey = CommonDb.ExecuteScalar(Find.ConnectionString, sql)?.ToString();
                if (string.IsNullOrEmpty(companyAccessKey) == false && CommonWeb.RequestItemAll("_ean").ToLower() == "refresh")
                {
                    //Get the list of offices in Philips vendor for the company selected and update database accordingly
                    OfficeListResponse officeResponse = PhilipsRespironicsAPI.GetOfficeAccessList(companyAccessKey);
                    if (officeResponse != null && officeResponse.Result.ToLower() == "success")
                    {
                        //Clear existing offices and insert new offices into PhilipsOffice
                        sql = string.Format("DELETE FROM PhilipsOffice WHERE PhilipsCompany = {0}", companyNumber);

                        foreach (Office currOffice in officeResponse.Offices)
                        {
                            sql += string.Format(" INSERT INTO PhilipsOffice(Name, Address1, Address2, City, State, PostalCode, ContactName, GUID, PhilipsCompany) " +
                                                                          "VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8})",
                                CommonDb.PrepSQLNull(currOffice.OfficeName),
                                CommonDb.PrepSQLNull(currOffice.Address1),
                                CommonDb.PrepSQLNull(currOffice.Address2),
                                CommonDb.PrepSQLNull(currOffice.City),
                                CommonDb.PrepSQLNull(currOffice.State),
                                CommonDb.PrepSQLNull(currOffice.PostalCode),
                                CommonDb.PrepSQLNull(currOffice.ContactName),
                                CommonDb.PrepSQLNull(currOffice.OfficeGUID),
                                CommonDb.PrepSQLNull(philipsCompanyID));
                        }
                        // The delete and all the inserts run as a single batch.
                        CommonDb.ExecuteNonQuery(Find.ConnectionString, sql);
                    }
                }
            }

            return base.CanExecute(ref Find);
        }

        public override bool IsValid(ref dbFind Find, bool FieldsAreValid)
        {
            // ensure if the refresh button is presssed, a company must be specified in order to get the list of its offices
            if (string.IsNullOrEmpty(Find.Fields["PhilipsCompany"].Value) && CommonWeb.RequestItemAll("_ean").ToLower() == "refresh")
            {
                Find.Fields["PhilipsCompany"].ErrorText = Find.Fields["PhilipsCompany"].RequiredErrorText;
                Find.ErrorText = Find.Fields["PhilipsCompany"].RequiredErrorText;
                // Setting the flag to false is passed on to the base IsValid; the error text is
                // also set on both the field and the form.
                FieldsAreValid = false;
            }
            return base.IsValid(ref Find, FieldsAreValid);
        }
    }
}
