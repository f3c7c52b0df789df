/*
 * Hides or masks patient data when the client's IP address is not tied to a patient's office. For
 * list queries, RestrictFindField rewrites a field's SQL column into an IIF that picks the real
 * value or a placeholder for each row, using the role name and the client IPv4 address as a
 * number. For a single record, RestrictPatientRecordByIPAddress asks OfficeIPAddressVerifier about
 * the record's office and, when it is restricted, grays fields, removes or locks linked tables and
 * marks the title. RestrictPatientFKLabelByIPAddress replaces the patient link label with a UID,
 * looking the office up in the database when the record lacks it.
 */
using System;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.IPAddress
{
	public static class PatientDataRestriction
	{
		public static void RestrictPatientFindByIPAddress(ref dbFind find)
		{
			// The flag field is set only when the find includes it, passing the current role name.
			if (find.Fields.Contains("IsAllowPtInfoForIp"))
				OfficeIPAddressVerifier.SetIsAllowPtInfoForIp(find.Fields["IsAllowPtInfoForIp"], find.Profile["ROLE_NAME"]);

			//if it's the id shown in the link text, selecting the UID instead if patient is restricted
			RestrictFindField(ref find, "ChartOrPatientID", "Patient.ChartID", "'UID: '+CAST(Patient.Patient AS varchar)");
		}

		public static void RestrictFindField(ref dbFind find, string fieldName, string normalValue = null, string restrictedValue = "'IP-restricted'")
		{
			// Fields that already have show_graywhenrecordlocked set are left untouched.
			if (find.Fields.Contains(fieldName) && !find.Fields[fieldName].get_OptionSet(FieldOptions.show_graywhenrecordlocked))
			{
				// The client IPv4 address is converted to a number and written into the SQL as
				// decimal text. It and the prepared role name are the two arguments of
				// ufn_GetAllowedOfficesForIp.
				string clientIPAddress = Dradelor.CloudPAT.Utils.Utils.IPAddress.IP2Long(Dradelor.CloudPAT.Utils.Utils.IPAddress.GetIPv4Address()).ToString();
				string roleName = CommonDb.PrepSQL(find.Profile["ROLE_NAME"]);
				// Example: for ChartOrPatientID with normalValue Patient.ChartID, the column
				// becomes IIF(Patient.Office IN (SELECT Office FROM
				// [dbo].[ufn_GetAllowedOfficesForIp](role, ip)), Patient.ChartID, 'UID:
				// '+CAST(Patient.Patient AS varchar)). With no normalValue, a field named Email
				// would read Patient.Email. restrictedValue is inserted as raw SQL, so it must be
				// a valid expression such as a quoted literal.
				find.Fields[fieldName].DBColumnName = "IIF(Patient.Office IN (SELECT Office FROM [dbo].[ufn_GetAllowedOfficesForIp](" + roleName + "," + clientIPAddress + ")),"
					+ (string.IsNullOrEmpty(normalValue) ? "Patient." + fieldName : normalValue)
					+ "," + restrictedValue + ")";
			}
		}

		public static bool RestrictPatientRecordByIPAddress(ref dbRecord record)
		{
			// Returns false with no changes when there is no office to check, and true only when
			// the restrictions below were applied.
			if (!record.Fields.Contains("Office") || string.IsNullOrEmpty(record.Fields["Office"].Value))
				return false;

			var verifier = new OfficeIPAddressVerifier(record.Profile["LOGIN"], record.Profile["ROLE_NAME"], record.ConnectionString);
			if (!verifier.IsDataRestricted(record.Fields["Office"].Value))
				return false;

			// The Office field itself is hidden. IsFieldRestricted excludes office, so the loop
			// below does not gray it.
			record.Fields["Office"].set_OptionSet(FieldOptions.hide, true);
			record.Title = record.Title + " (IP-restricted)";

			foreach (Field field in record.Fields)
			{
				if (IsFieldRestricted(field.Name))
					field.set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);
			}

			// Patient is already excluded from graying by IsFieldRestricted; here its highlight is
			// turned off as well, and gray is set to false explicitly.
			if (record.Fields.Contains("Patient"))
			{
				record.Fields["Patient"].set_OptionSet(FieldOptions.show_highlighted, false);
				record.Fields["Patient"].set_OptionSet(FieldOptions.show_graywhenrecordlocked, false);
			}

			// The disease and medication child tables are removed entirely rather than grayed.
			if (record.LinkedRecords.Contains("PatientDiseaseChildDetails"))
				record.LinkedRecords.Remove("PatientDiseaseChildDetails");

			if (record.LinkedRecords.Contains("PatientMedicationChildDetails"))
				record.LinkedRecords.Remove("PatientMedicationChildDetails");

			if (record.LinkedRecords.Contains("QuestionnaireTable"))
			{
				// Both fields are read through the indexer without a Contains check, so they must
				// exist whenever QuestionnaireTable is linked. Clearing TableNavigateColName takes
				// away the table's navigation column.
				record.LinkedRecords["QuestionnaireTable"].Fields["StopBangScore"].set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);
				record.LinkedRecords["QuestionnaireTable"].Fields["RiskCategory"].set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);
				record.LinkedRecords["QuestionnaireTable"].TableNavigateColName = null;
 			}

			if (record.LinkedRecords.Contains("PatientInitDeviceDetailsTable"))
				record.LinkedRecords["PatientInitDeviceDetailsTable"].Fields["Patient"].set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);

			if (record.LinkedRecords.Contains("PatientUploadDeviceDetailsTable"))
				record.LinkedRecords["PatientUploadDeviceDetailsTable"].Fields["UploadFileName"].set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);

			return true;
		}

		public static void RestrictPatientFKLabelByIPAddress(ref dbRecord record)
		{
			if (!record.Fields.Contains("Patient"))
				return;

			string officeName = string.Empty;
			if (record.Fields.Contains("Office"))
				officeName = record.Fields["Office"].Value;

			if (string.IsNullOrEmpty(officeName)) //find office
			{
				// The {0} placeholder is filled with either a subquery or the record's foreign
				// key. Example: a PatientInitDeviceDetails record with primary key 7 gives SELECT
				// Office FROM Patient WHERE Patient = (SELECT Patient From PatientInitDevice WHERE
				// PatientInitDevice = 7), with 7 passed through PrepSQL.
				string query = "SELECT Office FROM Patient WHERE Patient = {0}";
				if (record.FormName == "PatientInitDeviceDetails")
					query = string.Format(query, string.Format("(SELECT Patient From PatientInitDevice WHERE PatientInitDevice = {0})", CommonDb.PrepSQL(Convert.ToString(record.PrimaryKeyValue))));
				else
					query = string.Format(query, CommonDb.PrepSQL(Convert.ToString(record.ForeignKeyValue)));

				object officeValue = CommonDb.ExecuteScalar(record.ConnectionString, query);
				// If there is no patient row or the office is null, the label is left unchanged.
				if (officeValue == null || officeValue == System.DBNull.Value)
					return;

				officeName = officeValue.ToString();
			}

			//verify ip
			var verifier = new OfficeIPAddressVerifier(record.Profile["LOGIN"], record.Profile["ROLE_NAME"], record.ConnectionString);
			if (!verifier.IsDataRestricted(officeName))
				return;

			// The patient link label is built from the UID expression instead of its usual value
			// column.
			record.Fields["Patient"].FK_PrimaryValueColName = "'UID: '+CAST(Patient.Patient AS varchar)";
		}

		private static bool IsFieldRestricted(string fieldName)
		{
			// Names are compared in lower case, and the method returns true for every name not
			// listed, so the list holds the fields that stay visible. Example: Office becomes
			// office and returns false, while any unlisted field returns true and is grayed.
			fieldName = fieldName.ToLower();

			return fieldName != "calledon" &&
				fieldName != "createdby" &&
				fieldName != "dmedevicemanufacturer" &&
				fieldName != "dmedeviceserialnumber" &&
				fieldName != "isdmeactive" &&
				fieldName != "office" &&
				fieldName != "organization" &&
				fieldName != "parenturl" &&
				fieldName != "patient" &&
				fieldName != "pin" &&
				fieldName != "provider" &&
				fieldName != "settime" &&
				fieldName != "status" &&
				fieldName != "serialnumber" && //PatientInitDevice
				fieldName != "tslastmodified" &&
				fieldName != "specialist" &&
				fieldName != "uid" &&
				fieldName != "wp1maxnopinretries" &&
				fieldName != "wp1notificationemail" &&
				fieldName != "wp1pintype";
		}
	}
}
