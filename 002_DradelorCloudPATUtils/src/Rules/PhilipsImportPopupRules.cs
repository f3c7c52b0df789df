/*
 * Handles the Philips CSV import popup along the same lines as the patient import. The return URL
 * defaults to the admin patient search, the uploaded file must lie in the upload temp folder, and
 * PhilipsLoader processes it against the record's database connection. The processing log returned
 * by ProcessAll overwrites the uploaded file, and the counts go back on the return URL as
 * _imppapOK.
 */
using System;
using System.IO;
using Dradelor.CloudPAT.Utils.CSVLoaders;
using WAFdbComponents;


namespace Dradelor.CloudPAT.Utils.Rules
{
	/// <summary>
	/// Business rules class for Philips import
	/// </summary>
	/// 
	internal class PhilipsImportPopupRules : BusinessRulesBase
	{
		public override CanDisplayEnum CanDisplay( ref dbRecord record )
		{
			if ( string.IsNullOrEmpty( record.Fields["ParentUrl"].Value ) )
			{
				// There is no role check here; every user returns to PatientSearchAdmin when
				// ParentUrl is empty.
				record.Fields["ParentUrl"].Value = "https://" + CurrentRequest.GetCurrentRequest().Url.Host + "/wafForm.aspx?_act=Search&_tab=Patient&_sea=PatientSearchAdmin&";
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

			string baseDir = CommonWeb.MapServerPath( Path.Combine( fileDir, "temp" ) );
			path = CommonWeb.MapServerPath( Path.Combine( fileDir, "temp", filename ) );

			// This is the same containment test as in the patient import: the full path must start
			// with the temp folder plus a separator, otherwise the not-found error is set and the
			// path is emptied.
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
			record.ErrorText = string.Empty;

			string message;

			// check that file data is valid
			string filePath;
			if ( !GetQualifiedFilePath( ref record, out filePath ) )
				return CanWriteEnum.Handled;

			PhilipsLoader loader = new PhilipsLoader( record.ConnectionString );

		   
			if ( !loader.TryLoad( filePath, out message ) )
			{
				record.ErrorText = message;
				return CanWriteEnum.Handled;
			}

			string log = loader.ProcessAll();

			// The log replaces the uploaded CSV at the same path, so the original file contents
			// are gone after this line, however many rows failed.
			File.WriteAllText(filePath, log);

			if ( string.IsNullOrEmpty( record.ErrorText ) )
			{
				string importFile = record.Fields["ImportFile"].Value;
				// The format matches the patient import under a different name: 5 succeeded and 1
				// failed give &_imppapOK=5|1| followed by at most 30 characters of the file name.
				record.Fields["ParentUrl"].Value += string.Concat("&_imppapOK=", loader.Succeeded.ToString(), "|", loader.Failed.ToString(), "|", importFile.Length > 30 ? importFile.Substring( 0, 30 ) : importFile);
			}

			return CanWriteEnum.Handled;
		}
	}
}
