/*
 * Base rules for search pages that act when a patient search is exported as CSV. In that case they
 * adjust the Visible option on a fixed list of patient columns, merge the two address lines into
 * one column, and give the export a timestamped title. Other tables and non-CSV searches pass
 * through unchanged. CanExecute always returns Continue, which is the result the BrasaVik search
 * rules receive from their base calls.
 */
using System;
using System.Collections.Generic;
using WAFdbComponents;

using Dradelor.CloudPAT.Utils.Utils;

namespace Dradelor.CloudPAT.Utils.Rules
{
	/// <summary>
	/// Reusable business rules class for search page - giving CSV friendly Heading, and cleaning up columns
	/// </summary>
	/// 
	public class CSVCleanUpRules : SearchRulesBase
    {
		public override CanExecuteEnum CanExecute( ref dbFind Find )
		{
			// The _act check ignores case, so "CsvSearch" also matches; the table name is compared
			// the same way.
			if ( CommonWeb.RequestItemAll( "_act" ).ToLower() == "csvsearch" )
			{
				switch ( Find.TableName.ToLower() )
				{
					case "patient":
						PreparePatientFieldsForCsv( ref Find );
						// The title carries the current server time, formatted with the
						// FIELD_DISPLAYFORMAT_DATETIME system string.
						Find.ResultTitle = "List of Patients (SENSITIVE MEDICAL INFORMATION) " + DateTime.Now.ToString( SystemStrings.GetSystemString( "FIELD_DISPLAYFORMAT_DATETIME" ) );
						break;

					default:
						// no processing
						break;
				}
			}

			return CanExecuteEnum.Continue;
		}

		/// <summary>
		/// Each name goes through ShowFieldOnResults, which acts only when the search defines that
		/// field, so the list can name fields that some patient searches lack.
		/// </summary>
		private void PreparePatientFieldsForCsv( ref dbFind Find )
		{
			// here we verify inclusion of fields in results
			// Even though query definition should contain only certain fields - the system ignores it and adds other fields

			ShowFieldOnResults( ref Find, "DOB" );
			ShowFieldOnResults( ref Find, "Gender" );

			ShowFieldOnResults( ref Find, "Insurance" );
			ShowFieldOnResults( ref Find, "Coverage" );
			ShowFieldOnResults( ref Find, "Study" );

			ShowFieldOnResults( ref Find, "Status" );

			ShowFieldOnResults( ref Find, "CustomField1" );
			ShowFieldOnResults( ref Find, "CustomField2" );
			ShowFieldOnResults( ref Find, "CustomField3" );
			ShowFieldOnResults( ref Find, "CustomField4" );
			ShowFieldOnResults( ref Find, "CustomField5" );

			ShowFieldOnResults( ref Find, "City" );
			ShowFieldOnResults( ref Find, "State" );
			ShowFieldOnResults( ref Find, "Zip" );
			ShowFieldOnResults( ref Find, "Country" );

			ShowFieldOnResults( ref Find, "HomePhone" );
			ShowFieldOnResults( ref Find, "WorkPhone" );
			ShowFieldOnResults( ref Find, "MobilePhone" );
			ShowFieldOnResults( ref Find, "Pager" );
			ShowFieldOnResults( ref Find, "Email" );

			ShowFieldOnResults( ref Find, "BraceletStudy" );
			ShowFieldOnResults( ref Find, "NumberOfNights" );
			ShowFieldOnResults( ref Find, "SetTime" );
			ShowFieldOnResults( ref Find, "SerialNumber" );

            ShowFieldOnResults(ref Find, "CreateDate");

            ShowFieldOnResults(ref Find, "Office.Office");

			ShowFieldOnResults( ref Find, "FirstName" );
			ShowFieldOnResults( ref Find, "LastName" );

			// The AddressLine1 column becomes an SQL expression that adds AddressLine2 after a
			// comma. Under SQL Server's default null concatenation, ', ' + NULL is NULL, so ISNULL
			// drops the separator: '1 Main St' with 'Apt 2' gives '1 Main St, Apt 2', and with
			// NULL it gives '1 Main St'.
			if ( Find.Fields.Contains( "AddressLine1" ) )
			{
				Find.Fields["AddressLine1"].set_OptionSet( FieldOptions.Visible, false );
				Find.Fields["AddressLine1"].DBColumnName = "Patient.AddressLine1 + ISNULL(', ' + Patient.AddressLine2, '')";
			}
		}

		/// <summary>
		/// Sets the Visible option to false on the named field when the search defines it; unknown
		/// names are ignored.
		/// </summary>
		private void ShowFieldOnResults( ref dbFind Find, string Name )
		{
			if ( Find.Fields.Contains( Name ) )
				Find.Fields[Name].set_OptionSet( FieldOptions.Visible, false );
		}
	}
}
