/*
 * Governs the export request form. A request with no status starts as New. A request that already
 * has a status keeps its office, FTP and date fields read-only and loses its Save action. On
 * validation, a date range check is combined with the incoming field validity before the base
 * rules decide.
 */
using System;
using System.Web;
using WAFdbComponents;


namespace Dradelor.CloudPAT.Utils.Rules
{
    class ExportRequestDetailsRules : BusinessRulesBase
    {
        public override CanDisplayEnum CanDisplay(ref dbRecord Record)
        {
            if (string.IsNullOrEmpty(Record.Fields["Status"].Value))
            {
                // Only an empty status counts as new; any other value takes the locked branch
                // below.
                Record.Fields["Status"].Value = "New";
            }
            else
            {
                // when already got a generated file, do not allow change destination nor filtering parameters, only re-exporting
                Record.Fields["Office"].setOptionSet(FieldOptions.ReadOnly, true);
                Record.Fields["FTPServer"].setOptionSet(FieldOptions.ReadOnly, true);
                Record.Fields["FTPUser"].setOptionSet(FieldOptions.ReadOnly, true);
                Record.Fields["FTPPass"].setOptionSet(FieldOptions.ReadOnly, true);
                Record.Fields["FTPPath"].setOptionSet(FieldOptions.ReadOnly, true);
                Record.Fields["DateFrom"].setOptionSet(FieldOptions.ReadOnly, true);
                Record.Fields["DateTo"].setOptionSet(FieldOptions.ReadOnly, true);
                // Hiding Save leaves the record's other actions available, so a request with a
                // status can be acted on but not edited.
                Record.Actions["Save"].setOptionSet(ActionOptions.Hidden, true);
            }

            return base.CanDisplay(ref Record);
        }

        public override bool IsValid(ref dbRecord Record, bool FieldsAreValid)
        {
            // The &= keeps a prior failure: if FieldsAreValid arrives false, it stays false
            // whatever the range check returns.
            FieldsAreValid &= IsValidDateRange(ref Record);
            return base.IsValid(ref Record, FieldsAreValid);
        }

        private bool IsValidDateRange(ref dbRecord Record)
        {
            string dateFrom = Record.Fields["DateFrom"].Value;
            string dateTo = Record.Fields["DateTo"].Value;

            // A missing bound leaves no range to compare, so the check passes.
            if (string.IsNullOrEmpty(dateFrom) ||
                string.IsNullOrEmpty(dateTo))
                return true;
            var fieldFrom = Record.Fields["DateFrom"];
            var fieldTo = Record.Fields["DateTo"];
            // The display text is parsed with the localized date format; ParseExact throws
            // FormatException if the text does not match it.
            DateTime  rawFrom = DateTime.ParseExact(fieldFrom.DisplayValue, SystemStrings.GetSystemStringLocalized("FIELD_DISPLAYFORMAT_DATE"), System.Globalization.CultureInfo.InvariantCulture);
            DateTime rawTo = DateTime.ParseExact(fieldTo.DisplayValue, SystemStrings.GetSystemStringLocalized("FIELD_DISPLAYFORMAT_DATE"), System.Globalization.CultureInfo.InvariantCulture);
            // Equal dates pass; From the 10th and To the 9th puts the error on DateTo.
            if (rawTo < rawFrom)
            {
                Record.Fields["DateTo"].ErrorText = "Date To must not be earlier than Date From";
                return false;
            }
            return true;
        }
    }
}
