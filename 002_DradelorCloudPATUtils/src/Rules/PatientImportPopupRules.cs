/*
 * Handles the patient CSV import popup. On display it sets the return URL to the patient search
 * that fits the user's role. On save it resolves the uploaded file inside the upload temp folder,
 * loads it with PatientLoader and processes all rows. Import counts are appended to the return URL
 * as an _impOK parameter, and every outcome of CanWrite returns Handled, with any problem left in
 * record.ErrorText.
 */
using System;
using System.IO;

using WAFdbComponents;

using Dradelor.CloudPAT.Utils.CSVLoaders;


namespace Dradelor.CloudPAT.Utils.Rules
{
	/// <summary>
	/// Business rules class for patient import
	/// </summary>
	/// 
	internal class PatientImportPopupRules : BusinessRulesBase
	{
		public override CanDisplayEnum CanDisplay( ref dbRecord record )
		{
			// Only an empty ParentUrl is filled, so an existing value is kept. Administrators, in
			// any letter case, go to PatientSearchAdmin and everyone else to PatientSearch; the
			// trailing & lets later parameters be appended.
			if ( string.IsNullOrEmpty( record.Fields["ParentUrl"].Value ) )
			{
				if ( record.Profile["ROLE_NAME"].ToLower() == "administrator" )
				{
					record.Actions["ReturnToList"].SearchName = "PatientSearchAdmin";
					record.Fields["ParentUrl"].Value = "https://" + CurrentRequest.GetCurrentRequest().Url.Host + "/wafForm.aspx?_act=Search&_tab=Patient&_sea=PatientSearchAdmin&";
				}
				else
				{
					record.Actions["ReturnToList"].SearchName = "PatientSearch";
					record.Fields["ParentUrl"].Value = "https://" + CurrentRequest.GetCurrentRequest().Url.Host + "/wafForm.aspx?_act=Search&_tab=Patient&_sea=PatientSearch&";
				}
			}

			return base.CanDisplay( ref record );
		}

		private bool GetQualifiedFilePath( ref dbRecord record, out string path )
		{
			string filename = record.Fields["ImportFile"].Value;
			if ( string.IsNullOrEmpty( filename ) )
			{
				record.ErrorText = MetastoreStrings.GetMetastoreString( "ERR_IMPORT_CANNOT_FIND_FILE" );
				path = string.Empty;
				return false;
			}

			string fileDir = SystemStrings.GetSafeSystemString( "WAF_UPLOADPATH", "files" );

			// The file must resolve to a location inside WAF_UPLOADPATH/temp, with "files" as the
			// default folder. The base path gets exactly one trailing separator, so a sibling
			// folder such as temp2 fails the prefix test, and a name like ..\x.csv that leads out
			// of temp gets the same not-found message.
			string baseDir = CommonWeb.MapServerPath( Path.Combine( fileDir, "temp" ) );
			path = CommonWeb.MapServerPath( Path.Combine( fileDir, "temp", filename ) );

			string baseFull = Path.GetFullPath( baseDir ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
			if ( !Path.GetFullPath( path ).StartsWith( baseFull, StringComparison.OrdinalIgnoreCase ) )
			{
				record.ErrorText = MetastoreStrings.GetMetastoreString( "ERR_IMPORT_CANNOT_FIND_FILE" );
				path = string.Empty;
				return false;
			}

			return true;
		}

		public override CanWriteEnum CanWrite( ref dbRecord record, ref bool isNew )
		{
			// ErrorText is cleared first so that, after ProcessAll, an empty ErrorText means no
			// record-level error was set during this import.
			record.ErrorText = string.Empty;

			string message;

			string filePath;
			if ( !GetQualifiedFilePath( ref record, out filePath ) )
				return CanWriteEnum.Handled;

			PatientLoader loader = new PatientLoader();

		    if ( !loader.TryLoad( ref record, filePath, out message ) )
			{
				record.ErrorText = message;
				return CanWriteEnum.Handled;
			}

			loader.ProcessAll(ref record);

			if ( string.IsNullOrEmpty( record.ErrorText ) )
			{
				string importFile = record.Fields["ImportFile"].Value;
				// For example, 12 succeeded, 3 failed and the file patients.csv append
				// &_impOK=12|3|patients.csv; file names longer than 30 characters are cut to their
				// first 30.
				record.Fields["ParentUrl"].Value += string.Concat("&_impOK=", loader.Succeeded.ToString(), "|", loader.Failed.ToString(), "|", importFile.Length > 30 ? importFile.Substring( 0, 30 ) : importFile);
			}

			return CanWriteEnum.Handled;
		}
	}
}
