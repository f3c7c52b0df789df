/*
 * Locks down a result record when its patient's office is restricted for the client IP. The office
 * comes from the record or, when it is empty, from a lookup by Study.Patient.
 * OfficeIPAddressVerifier then decides. When the office is restricted, the title is replaced, most
 * fields are grayed, actions are pruned to an allowed set and attachment tables are removed.
 */
using System.Collections.Generic;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.IPAddress
{
	public static class ResultDataRestrictions
	{
		public static void RestrictResultRecordByIPAddress(ref dbRecord record)
		{
			string officeName = string.Empty;
			if (record.Fields.Contains("Office"))
				officeName = record.Fields["Office"].Value;

			if (string.IsNullOrEmpty(officeName))
			{
				// Study.Patient must be present in the record here. A missing patient row or a
				// null office ends the method with the record unchanged.
				string query = string.Format("SELECT Office FROM Patient WHERE Patient = {0}", CommonDb.PrepSQL(record.Fields["Study.Patient"].Value));
				object officeValue = CommonDb.ExecuteScalar(record.ConnectionString, query);
				if (officeValue == null || officeValue == System.DBNull.Value)
					return;

				officeName = officeValue.ToString();
			}

			var verifier = new OfficeIPAddressVerifier(record.Profile["LOGIN"], record.Profile["ROLE_NAME"], record.ConnectionString);
			if (!verifier.IsDataRestricted(officeName))
				return;

			record.Title = MetastoreStrings.GetMetastoreStringFormat("TITLE_PATIENT_IP_RESTRICTED", record.Fields["Study.Patient"].Value);

			foreach (Field field in record.Fields)
			{
				if (IsFieldRestricted(field.Name))
					field.set_OptionSet(FieldOptions.show_graywhenrecordlocked, true);
			}

			// Restricted actions are collected first and removed after the loop, so record.Actions
			// is not changed while it is being enumerated.
			var actionsToRemove = new List<Action>();
			foreach (var action in record.Actions)
			{
				if (IsActionRestricted(action.Name))
					actionsToRemove.Add(action);
			}

			foreach (var action in actionsToRemove)
				record.Actions.Remove(action);

			if (record.LinkedRecords.Contains("ManualEventsFileTable"))
				record.LinkedRecords.Remove("ManualEventsFileTable");

			if (record.LinkedRecords.Contains("AttachedFileTable"))
				record.LinkedRecords.Remove("AttachedFileTable");

			if (record.LinkedRecords.Contains("AttachedStudyFileTable"))
				record.LinkedRecords.Remove("AttachedStudyFileTable");
		}

		private static bool IsFieldRestricted(string fieldName)
		{
			fieldName = fieldName.ToLower();

			// Returns true for any field except the four listed, compared in lower case.
			return fieldName != "outcome" && //Study table
				fieldName != "study.ahidesat" &&
				fieldName != "review2" &&
				fieldName != "npivalue"; //PATSummary
		}

		private static bool IsActionRestricted(string actionName)
		{
			actionName = actionName.ToLower();

			// The kept actions are the five named ones plus any whose lowercased name starts with
			// list. For example, ListStudies is kept, and every other name is removed.
			return actionName != "lock" &&
				actionName != "rerun" &&
				actionName != "returntostudy" &&
				actionName != "save" &&
				actionName != "unlock" &&
				!actionName.StartsWith("list");
		}
	}
}
