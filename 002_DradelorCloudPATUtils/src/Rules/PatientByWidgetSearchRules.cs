/*
 * Builds a patient list for a dashboard widget from query-string parameters. Before the search is
 * shown, CanDisplaySearch limits the Status and Insurance lookups by the user's role. It then
 * either builds the non-compliance email action or removes it, and applies the IP-address
 * restriction. Before the search runs, CanExecute parses _filter, _period, _office, _provider and
 * _custom. It turns them into preparation SQL and a join to @FilteredPatients, and builds the
 * result title. The email URL carries the same keys plus _ean=_ncemail, so CanExecute receives the
 * same parameters back and can switch into email mode.
 */
using Dradelor.CloudPAT.Utils.DataAccess;
using Dradelor.CloudPAT.Utils.IPAddress;
using Dradelor.Extensions.Common.Dashboard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    public class PatientByWidgetSearchRules : CSVCleanUpRules
    {
        /// <summary>
        /// AreFiltersExpanded reads only these filters; if any of them holds a non-empty value, the
        /// filter panel opens expanded.
        /// </summary>
        private static readonly string[] VisibleFilterNames = new[]
        {
            "Insurance",
            "Study",
            "Status"
        };

        public override CanDisplaySearchEnum CanDisplaySearch(ref dbFind Find)
        {
            // Roles are compared in lower case, so "Administrator" and "ADMINISTRATOR" both match
            // and send result rows to the admin detail form.
            if (Find.Profile["ROLE_NAME"].ToLower() == "administrator")
            {
                Find.ResultNavigateFormName = "PatientDetailsAdmin";
            }

            // Quotes are stripped from the OFFICE profile value because it is placed directly
            // inside an IN (...) list below; a missing value becomes an empty string.
            string provider = String.IsNullOrEmpty(Find.Profile["OFFICE"]) ? String.Empty : Find.Profile["OFFICE"].Replace("\"", "");
            switch (Find.Profile["ROLE_NAME"].ToLower())
            {
                // Administrators and customer service see every Status and Insurance option in
                // their organization; the Contains checks skip fields this form may not define.
                case "administrator":
                case "customer service":
                    if (Find.Fields.Contains("Status"))
                    {
                        Find.Fields["Status"].FK_AdditionalWhereClause = String.Format("Status.Organization = {0}", Find.Profile["ORGANIZATION"]);
                    }
                    if (Find.Fields.Contains("Insurance"))
                    {
                        Find.Fields["Insurance"].FK_AdditionalWhereClause = String.Format("Insurance.Organization = {0}", Find.Profile["ORGANIZATION"]);
                    }
                    break;

                // Providers see options with no office plus those in their own offices; any other
                // role gets no extra lookup restriction.
                case "provider":
                    if (Find.Fields.Contains("Status"))
                    {
                        Find.Fields["Status"].FK_AdditionalWhereClause = String.Format("(Status.Office Is NULL Or Status.Office In ({0}))", provider);
                    }
                    if (Find.Fields.Contains("Insurance"))
                    {
                        Find.Fields["Insurance"].FK_AdditionalWhereClause = String.Format("(Insurance.Office Is NULL Or Insurance.Office In ({0}))", provider);
                    }
                    break;
            }

            // A missing or unknown filter leaves All, which offers no non-compliance mail.
            PatientWidgetFilterEnum patientFilter;
            Enum.TryParse(CommonWeb.RequestItemAll("_filter"), out patientFilter);
            switch (patientFilter)
            {
                // Only these widget filters offer the email action; its URL reruns this search
                // with the current widget parameters and _ean=_ncemail.
                case PatientWidgetFilterEnum.PatientsNotInCompliance:
                case PatientWidgetFilterEnum.PatientsNotInComplianceWithProviderPrefix:
                case PatientWidgetFilterEnum.NewPatients:
                    //If the patient filter is in a widget, populate the non-compliance url with parameters. 
                    Find.Actions["NonComplianceEmail"].Url = String.Format("/wafForm.aspx?_act=Query&_tab=Patient&_sea=PatientByWidgetSearch&_filter={0}&_period={1}&_office={2}&_provider={3}&_custom={4}&_ean=_ncemail", patientFilter, CommonWeb.RequestItemAll("_period"), CommonWeb.RequestItemAll("_office"), CommonWeb.RequestItemAll("_provider"), CommonWeb.RequestItemAll("_custom"));
                    break;

                default:
                    // Every other filter, including the default left by a failed parse, drops the
                    // action.
                    Find.Actions.Remove("NonComplianceEmail");
                    break;
            }

            // The IP-address restriction is applied here and again in CanExecute, so both display
            // and execution are limited.
            PatientDataRestriction.RestrictPatientFindByIPAddress(ref Find);

            return base.CanDisplaySearch(ref Find);
        }

        /// <summary>
        /// The try block parses every required parameter; any exception there cancels the search
        /// with an "Invalid parameters" message. An empty or non-enum _filter or _period throws, as
        /// does a non-numeric _office or _provider.
        /// </summary>
        public override CanExecuteEnum CanExecute(ref dbFind Find)
        {
            DashboardUser currentUser;
            PatientWidgetFilterEnum patientFilter;
            PeriodEnum period;
            int? officeId, providerId;
            string customFilter;
            try
            {
                // GetCurrentUser is inside the try, so a missing or non-numeric ORGANIZATION or
                // LOGIN profile value also leads to the cancel path.
                currentUser = GetCurrentUser(Find);
                patientFilter = (PatientWidgetFilterEnum)Enum
                    .Parse(typeof(PatientWidgetFilterEnum), CommonWeb.RequestItemAll("_filter"));
                period = (PeriodEnum)Enum
                    .Parse(typeof(PeriodEnum), CommonWeb.RequestItemAll("_period"));
                // An empty _office becomes null, which the title shows as all offices; _provider
                // works the same way.
                officeId = string.IsNullOrEmpty(CommonWeb.RequestItemAll("_office"))
                    ? (int?)null
                    : int.Parse(CommonWeb.RequestItemAll("_office"));
                providerId = string.IsNullOrEmpty(CommonWeb.RequestItemAll("_provider"))
                    ? (int?)null
                    : int.Parse(CommonWeb.RequestItemAll("_provider"));
            }
            catch (Exception)
            {
                Find.ResultEmptyMessage = "Invalid parameters";
                Find.set_OptionSet(SearchOptions.FetchDisable, false);
                Find.set_OptionSet(SearchOptions.ResultNavigateDisable, false);
                return CanExecuteEnum.DoCancel;
            }
            // _custom is read outside the try because it is passed through unparsed, so an empty
            // value is allowed.
            customFilter = CommonWeb.RequestItemAll("_custom");

            // PreparationSql declares the @FilteredPatients table that the join on the next line
            // reads, so the two must be set together; += keeps any joins already present.
            Find.PreparationSql = DashboardSqlHelper.GetFilteredPatientsTempTableDeclaration(patientFilter, currentUser, officeId, providerId, period, customFilter);
            Find.AlternateJoin += "\nJOIN @FilteredPatients filtered ON filtered.Patient = Patient.Patient";
            Find.SearchDescriptionHTML = "";
            Find.ResultTitle = GetResultTitle(currentUser, Find, patientFilter, officeId, providerId, period, customFilter);

            string previousUrl = Find.ResubmitSearchURL;
            // Result rows carry the escaped resubmit URL as _back, so a detail page can return to
            // this same filtered list.
            Find.ResultNavigateURL += string.Concat("&_back=", Uri.EscapeDataString(previousUrl));
            Find.ExpandableFilters = true;
            Find.ExpandableFiltersExpanded = AreFiltersExpanded(Find);

            // Email mode raises FetchSize to 10000 rows and sets the SearchDisable option to false
            // on the contact, opt-out, last-sent, name and office fields.
            if (CommonWeb.RequestItemAll("_ean").ToLower() == "_ncemail")
            {
                Find.FetchSize = 10000;
                Find.Fields["Email"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["IsOptOutNotification"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["LastSentNonComplianceEmail"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["NamePrefix"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["FirstName"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["MiddleInitial"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["LastName"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["NameSuffix"].set_OptionSet(FieldOptions.SearchDisable, false);
                Find.Fields["OfficeId"].set_OptionSet(FieldOptions.SearchDisable, false);
            }
            else
            {
                // _nceres is a JSON array of counts from an email run; it must hold at least nine
                // entries, or the index reads below throw.
                string nceres = CommonWeb.RequestItemAll("_nceres");
                if (!string.IsNullOrEmpty(nceres))
                {
                    int[] res = Newtonsoft.Json.JsonConvert.DeserializeObject<int[]>(nceres);

                    // Any positive ninth count shows the stopped error instead of the summary.
                    if (res[8] > 0)
                    {
                        Find.ErrorText = MetastoreStrings.GetMetastoreString("ERR_EMAILING_STOPPED");
                    }
                    else
                    {
                        // Worked example: [5,1,0,2,3,0,0,0,0] gives a total of 11 and a first
                        // count of 5, missing data of 1+2=3, and no data of 3.
                        Find.Instruction = MetastoreStrings.GetMetastoreStringFormat("INFO_NON_COMPLIANCE_EMAIL_RESULT", res.Sum().ToString(), res[0].ToString(), null);
                        Find.Instruction += " | ";
                        Find.Instruction += MetastoreStrings.GetMetastoreStringFormat("INFO_NON_COMPLIANCE_EMAIL_MISSING_PATIENT_DATA", (res[1] + res[3]).ToString(), null);
                        Find.Instruction += " | ";
                        Find.Instruction += MetastoreStrings.GetMetastoreStringFormat("INFO_NON_COMPLIANCE_EMAIL_NO_DATA", (res[4]).ToString(), null);
                        
                        // The panel is forced open after a summary, overriding the value from
                        // AreFiltersExpanded.
                        Find.ExpandableFiltersExpanded = true;


                    }
                }
            }

            if(officeId != null)
            {
                // The parsed office is written as the first search value of the _office field.
                Find.Fields["_office"].set_SearchValue(0, officeId.ToString());
            }
            PatientDataRestriction.RestrictPatientFindByIPAddress(ref Find);
            return base.CanExecute(ref Find);
        }

        /// <summary>
        /// int.Parse throws when either profile value is missing or non-numeric; the only caller
        /// handles that inside its try.
        /// </summary>
        private DashboardUser GetCurrentUser(dbFind search)
        {
            var organizationId = int.Parse(search.Profile["ORGANIZATION"]);
            var loginId = int.Parse(search.Profile["LOGIN"]);
            var role = search.Profile["ROLE_NAME"];
            return new DashboardUser(loginId, organizationId, role);
        }

        /// <summary>
        /// Example: with no office and no provider the title reads "List of Patients
        /// &lt;period&gt;, in All my offices, referred by All providers". The filter name is
        /// appended only when the filter is not the enum default.
        /// </summary>
        private string GetResultTitle(
            DashboardUser currentUser,
            dbFind search,
            PatientWidgetFilterEnum filter,
            int? officeId,
            int? providerId,
            PeriodEnum period,
            string customFilter)
        {
            var sb = new StringBuilder("List of Patients ");
            sb.Append(DisplayNameHelper.GetDisplayName(period));
            sb.Append(", in ");
            sb.Append(GetOfficeDisplayName(currentUser, search, officeId));
            sb.Append(", referred by ");
            sb.Append(GetProviderDisplayName(currentUser, search, providerId));
            if (filter != default(PatientWidgetFilterEnum))
            {
                sb.Append(", " + DisplayNameHelper.GetDisplayName(filter, customFilter));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The lookup also matches the user's organization, so an office id from another
        /// organization, or one that doesn't exist, shows as "Unknown".
        /// </summary>
        private string GetOfficeDisplayName(DashboardUser currentUser, dbFind search, int? officeId)
        {
            if (!officeId.HasValue)
            {
                return "All my offices";
            }

            using (var reader = CommonDb.ExecuteReader(search.ConnectionString, string.Format(
                @"SELECT TOP 1 o.Name, o.City, o.State FROM Office o WHERE o.Office = {0} AND o.Organization = {1};",
                officeId,
                currentUser.OrganizationId)))
            {
                if (!reader.Read())
                {
                    return "Unknown";
                }
                var name = reader["Name"].ToString();
                // Empty city or state parts are dropped. "Austin" with an empty state gives "Name
                // (Austin)"; when both are empty, no suffix is added.
                var location = new[] { reader["City"].ToString(), reader["State"].ToString() }
                    .Where(x => !string.IsNullOrEmpty(x)).ToArray();
                string suffix = null;
                if (location.Length != 0)
                {
                    suffix = " (" + string.Join(", ", location) + ")";
                }
                return name + suffix;
            }
        }

        /// <summary>
        /// Works like GetOfficeDisplayName: null means all providers, and a provider outside the
        /// user's organization shows as "Unknown".
        /// </summary>
        private string GetProviderDisplayName(DashboardUser currentUser, dbFind search, int? providerId)
        {
            if (!providerId.HasValue)
            {
                return "All providers";
            }

            using (var reader = CommonDb.ExecuteReader(search.ConnectionString, string.Format(
                    @"SELECT TOP 1 p.FullName FROM Provider p WHERE p.Provider = {0} AND p.Organization = {1};",
                    providerId,
                    currentUser.OrganizationId)))
            {
                if (!reader.Read())
                {
                    return "Unknown";
                }
                var providerName = reader["FullName"].ToString();
                return providerName;
            }
        }
        
        private bool AreFiltersExpanded(dbFind search)
        {
            foreach (var filterName in VisibleFilterNames)
            {
                var filter = search[filterName];
                // Returns on the first filter with any non-empty value; blank entries alone keep
                // the panel collapsed.
                if (filter.GetSearchValues().Any(x => !string.IsNullOrEmpty(x)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
