/*
 * Copies patient search values from request parameters into the matching search fields before the
 * search runs, then points the assign action at a form that carries the chosen key. CanExecute
 * calls SetSearchField once per parameter, and SetSearchField converts dates into the localized
 * display format. Any exception while filling the fields stops the search with an access-denied
 * result and a message.
 */
using CommonObjects;
using Dradelor.CloudPAT.Utils.Utils;
using WAFdbComponents;
using System;
using System.Linq;
using System.Web;
using System.Globalization;
using System.Data.SqlClient;

namespace Dradelor.CloudPAT.Utils.Rules
{
    class AddPatientToBrasaVikPatientSearchRules : CSVCleanUpRules
    {
        #region BusinessRulesBase events

        public override CanExecuteEnum CanExecute(ref dbFind Find)
        {
            try
            {
                SetSearchField(ref Find, "_fky", "_pky");
                SetSearchField(ref Find, "FirstName", "_fn");
                SetSearchField(ref Find, "LastName", "_ln");
                SetSearchField(ref Find, "DOB", "_dob");
                SetSearchField(ref Find, "Email", "_email");
            }
            catch (Exception)
            {
                Find.ResultEmptyMessage = "Invalid parameters";
                return CanExecuteEnum.AccessDenied;
            }

            // The URL takes the _fky field's current value, which SetSearchField filled from the
            // _pky parameter when that parameter was present.
            Find.Actions["AssignBrasaVikAndReturn"].Url = "wafForm.aspx?_act=AssignBrasaVikPatient&_fky=" + Find.Fields["_fky"].Value;

            return base.CanExecute(ref Find);
        }

        public override CanDisplaySearchEnum CanDisplaySearch(ref dbFind Find)
        {
            return base.CanDisplaySearch(ref Find);
        }

        #endregion

        #region private methods

        private void SetSearchField(ref dbFind Find, string fieldName, string paramName)
        {
            string fieldValue = CommonWeb.RequestItemAll(paramName);

            // An empty parameter, or a field this search does not have, leaves the field
            // unchanged.
            if (string.IsNullOrEmpty(fieldValue))
                return;

            if (!Find.Fields.Contains(fieldName))
                return;

            // The request date must be in yyyy-MM-dd form, e.g. "2020-03-05", which is rewritten
            // into the WAF_DATE_FORMAT pattern; any other form throws, and CanExecute turns that
            // into AccessDenied.
            if (Find.Fields[fieldName].FieldType == FieldTypeEnum.Date)
                Find.Fields[fieldName].Value = DateTime.ParseExact(fieldValue, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString(SystemStrings.GetSystemStringLocalized("WAF_DATE_FORMAT"));
            else
                Find.Fields[fieldName].Value = fieldValue;
        }

        #endregion  
    }
}
