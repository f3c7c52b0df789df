/*
 * Applies IP-based patient restrictions to study lists and study records. For finds, it reuses
 * PatientDataRestriction.RestrictFindField to mask the chart ID and ordered name for each row. For
 * provider and specialist roles, it also sets nodb on Study.DateOfService when
 * OfficeIPAddressVerifier reports restriction without an office argument. For a single record
 * whose office is restricted, it marks a fixed set of file, chart and date fields, replaces the
 * visible patient identifier with a UID expression and unhighlights blank fields. Unlike the
 * patient class, IsFieldRestricted here lists the fields to restrict, not those to keep.
 */
using System;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.IPAddress
{
    /// <summary>
    /// Restricting patient information by IP address for a study if patient is restricted
    /// </summary>
    public static class StudyDataRestriction
    {
        public static void RestrictStudyFindByIPAddress(ref dbFind find)
        {
            if (find.Fields.Contains("IsAllowPtInfoForIp"))
                OfficeIPAddressVerifier.SetIsAllowPtInfoForIp(find.Fields["IsAllowPtInfoForIp"], find.Profile["ROLE_NAME"]);

            //if it's the id shown in the link text, selecting the UID instead if patient is restricted
            PatientDataRestriction.RestrictFindField(ref find, "ChartOrPatientID", "Patient.ChartID", "'UID: '+CAST(Patient.Patient AS varchar)");
            // Restricted rows show the literal IP-restricted instead of the name.
            if (find.Fields.Contains("Patient.OrderedName"))
            {
                PatientDataRestriction.RestrictFindField(ref find, "Patient.OrderedName", "Patient.OrderedName", "'IP-restricted'");
            }

            //for Providers and Specialists, hiding DateOfService as well if patient.Office has different IP associated with it
            if (find.Profile["ROLE_NAME"].ToLower() == "provider" ||
                find.Profile["ROLE_NAME"].ToLower() == "specialist")
            {
                // The role comparison is lower case, so Provider and PROVIDER match too. This
                // check takes no office, so its outcome applies to the field as a whole rather
                // than row by row.
                var verifier = new OfficeIPAddressVerifier(find.Profile["LOGIN"], find.Profile["ROLE_NAME"], find.ConnectionString);
                if (verifier.IsDataRestricted())
                {
                    // Unlike RestrictFindField, which masks values per row, the nodb option is set
                    // on the whole field.
                    if (find.Fields.Contains("Study.DateOfService"))
                        find.Fields["Study.DateOfService"].set_OptionSet(FieldOptions.nodb, true);
                }
            }
        }

        public static void RestrictStudyRecordByIPAddress(ref dbRecord record)
        {
            // Records without an office value are left unchanged.
            if (!record.Fields.Contains("Office") || string.IsNullOrEmpty(record.Fields["Office"].Value))
                return;

            var verifier = new OfficeIPAddressVerifier(record.Profile["LOGIN"], record.Profile["ROLE_NAME"], record.ConnectionString);
            if (!verifier.IsDataRestricted(record.Fields["Office"].Value))
                return;

            record.Title = record.Title + " (IP-restricted)";

            //only allowed to view some fields
            foreach (Field field in record.Fields)
            {
                if (IsFieldRestricted(field.Name))
                {
                    // Each listed field is both highlighted and grayed, whereas the patient record
                    // only grays its fields.
                    field.set_OptionSet(FieldOptions.show_highlighted, true);
                    field.set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);
                }
            }

            //hiding patient ID
            if (record.Fields.Contains("Patient") && record.Fields.Contains("ChartOrPatientID"))
            {
                record.Fields["Patient"].set_OptionSet(FieldOptions.show_highlighted, true);
                record.Fields["Patient"].set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);
                record.Fields["ChartOrPatientID"].set_OptionSet(FieldOptions.show_highlighted, false);
                record.Fields["ChartOrPatientID"].set_OptionSet(FieldOptions.show_graywhenrecordlocked, false);
                record.Fields["ChartOrPatientID"].DBColumnName = "'UID: '+CAST(Patient.Patient AS varchar)";
            }

            if (record.Fields.Contains("Blank1"))
                record.Fields["Blank1"].set_OptionSet(FieldOptions.show_highlighted, false); //should be never seen anyway

            if (record.Fields.Contains("Blank7"))
                record.Fields["Blank7"].set_OptionSet(FieldOptions.show_highlighted, false); //DaysInProgram

            if (record.Fields.Contains("Blank8"))
                record.Fields["Blank8"].set_OptionSet(FieldOptions.show_highlighted, false); //ProgramEndDate
        }

        private static bool IsFieldRestricted(string fieldName)
        {
            fieldName = fieldName.ToLower();

            // Names must match exactly in lower case. For example, Patient.ChartID becomes
            // patient.chartid and is restricted, while ChartID alone is not.
            return fieldName == "resultfile" ||
                fieldName == "zzpfile" ||
                fieldName == "analysisfile" ||
                fieldName == "xlsfile" ||
                fieldName == "xmlfile" ||
                fieldName == "htmlfile" ||
                fieldName == "patient.chartid" ||
                fieldName == "dateofservice" ||
                fieldName == "dateofservicenight2" ||
                fieldName == "dateofservicenight3" ||
                fieldName == "coverage";
        }
    }
}
