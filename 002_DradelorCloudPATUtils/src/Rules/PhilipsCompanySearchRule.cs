/*
 * On a "refresh" action, downloads the company list from the remote API and rebuilds the company
 * and office tables in one SQL batch. The batch first deletes all offices and companies, then
 * appends each company's insert followed by inserts for that company's offices. Each company's
 * offices are fetched with its access key. The office inserts take SCOPE_IDENTITY() for the
 * company column, so they are appended directly after their company's insert. If the company call
 * returns null or is not a success, nothing is deleted; the base CanExecute runs in every case.
 */
using System;
using System.Linq;
using System.Web;
using Dradelor.CloudPAT.Utils.DataAccess;
using Dradelor.CloudPAT.Utils.PhilipsRespironics;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class PhilipsCompanySearchRule : SearchRulesBase
    {
        public override CanExecuteEnum CanExecute(ref dbFind Find)
        {
            // Refresh Philips Companies - so that access keys are updated from Philips 
            // by the sites that  download CompanyFeed.xml now
            if (CommonWeb.RequestItemAll("_ean").ToLower() == "refresh")
            {
                CompanyListResponse companyResponse = PhilipsRespironicsAPI.GetCompanyAccessList();
                if (companyResponse != null && companyResponse.Result.ToLower() == "success")
                {
                    //Clear existing companies and insert new companies into PhilpsCompany
                    string sqlQuery = "DELETE FROM PhilipsCompany DELETE FROM PhilipsOffice";

                    foreach (Company currCompany in companyResponse.Companies)
                    {
                        sqlQuery += string.Format(" INSERT INTO PhilipsCompany(Name, CreateUpdatePatients, AccessKey) " +
                                                                        "VALUES({0}, {1}, {2})",
                            CommonDb.PrepSQLNull(currCompany.Name),
                            currCompany.CreateUpdatePatients ? 1 : 0,
                            CommonDb.PrepSQLNull(currCompany.AccessKey));

                        //get the existing offices associated with the company and re-populate
                        this.PopulateOfficesForCompany(currCompany.AccessKey, ref sqlQuery);
                    }

                    CommonDb.ExecuteNonQuery(Find.ConnectionString, sqlQuery);
                }
            }
            return base.CanExecute(ref Find);
        }

        private void PopulateOfficesForCompany(string companyAccessKey, ref string sql)
        {
            // A company without an access key gets its row but no offices.
            if (string.IsNullOrEmpty(companyAccessKey) == false)
            {
                //Get the list of offices in Philips vendor for the company selected and update database accordingly
                OfficeListResponse officeResponse = PhilipsRespironicsAPI.GetOfficeAccessList(companyAccessKey);
                // If the office call fails for one company, that company is left with no offices
                // and the rest of the batch still runs.
                if (officeResponse != null && officeResponse.Result.ToLower() == "success")
                {
                    foreach (Office currOffice in officeResponse.Offices)
                    {
                        // SCOPE_IDENTITY() is evaluated as each insert runs, so its value depends
                        // on the statements placed before it in the batch.
                        sql += string.Format(" INSERT INTO PhilipsOffice(Name, Address1, Address2, City, State, PostalCode, ContactName, GUID, PhilipsCompany) " +
                                                                      "VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, (SELECT SCOPE_IDENTITY()))",
                            CommonDb.PrepSQLNull(currOffice.OfficeName),
                            CommonDb.PrepSQLNull(currOffice.Address1),
                            CommonDb.PrepSQLNull(currOffice.Address2),
                            CommonDb.PrepSQLNull(currOffice.City),
                            CommonDb.PrepSQLNull(currOffice.State),
                            CommonDb.PrepSQLNull(currOffice.PostalCode),
                            CommonDb.PrepSQLNull(currOffice.ContactName),
                            CommonDb.PrepSQLNull(currOffice.OfficeGUID));
                    }
                }
            }
        }
    }
}
