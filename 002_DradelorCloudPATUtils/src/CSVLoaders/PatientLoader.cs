/*
 * Imports patients from a CSV whose header sits after two leading lines, inserts each valid row
 * into Patient, and writes a per-row result column back into the same file. Calls must come in
 * order. First TryLoad parses the file and builds four lookup maps from CSV text to database keys:
 * office, referring physician, insurance and status. For non-administrators it also collects the
 * allowed office keys from the profile. ProcessAll then validates and inserts row by row, counts
 * Succeeded and Failed, and finally calls OutputResultFile. Office-aware lookups are keyed by
 * office plus value, so an office's own entry wins and office "0" serves as the global fallback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using WAFdbComponents;
using System.IO;
using System.Linq;
using Dradelor.CloudPAT.Utils.Utils;
using  Dradelor.CloudPAT.Utils;

namespace Dradelor.CloudPAT.Utils.CSVLoaders
{
    /// <summary>
    /// Imports patients from a CSV file into the database.
    /// </summary>
    public class PatientLoader : CSVLoader
    {
        /// <summary>
        /// Two lines precede the header. OutputResultFile copies them with a trailing comma before
        /// the header gains its Result column.
        /// </summary>
        private const int HeaderRowIndex = 2;

        /// <summary>
        /// Each map goes from CSV text, compared case-insensitively, to the matching row's key. A
        /// map is null when GetDistinctValues returns null for its column.
        /// </summary>
        private Dictionary<string, NamedValues> offices;
        private Dictionary<string, NamedValues> referringPhysicians;
        private Dictionary<string, NamedValues> insurances;
        private Dictionary<string, NamedValues> statuses;
        
        /// <summary>
        /// Holds one message per data row, "Success" or the reason the row failed, for
        /// OutputResultFile.
        /// </summary>
        private string[] results;
        /// <summary>
        /// Kept so that OutputResultFile can reread the file and overwrite it.
        /// </summary>
        private string path;

        /// <summary>
        /// Stays null for administrators, and IsValidCell treats null as no office restriction.
        /// </summary>
        private List<string> allowedOffices;

        /// <summary>
        /// Neither counter is reset by ProcessAll, so repeated runs on one instance add up.
        /// </summary>
        public int Failed { get; private set; }
        public int Succeeded { get; private set; }


        /// <summary>
        /// Each column gives its name, a validation pattern and message text. Status defaults to
        /// "CREATED", and HeaderRowIndex tells the base loader where the header is.
        /// </summary>
        public PatientLoader()
            : base(new List<CSVColumn> 
            {
                new CSVColumn("Patient ID",			"^[0-9a-zA-Z_\\- ]{1,16}$",			"up to 26 alphanumeric characters, spaces or hyphens", true),
                new CSVColumn("Name",				"^[0-9a-zA-Z_\\-\\.'() ]{1,15},[ ]*[0-9a-zA-Z_\\-\\.'() ]{1,15}$",		"last name (up to 15 characters), first name (up to 15 characters)"),
                new CSVColumn("Office",				null,							null, true),
                new CSVColumn("Referring Physician",null,							null),
                new CSVColumn("Date of Birth",		"{DATE}",						"date in system format"),
                new CSVColumn("Gender",				"^(Male|Female)$",				"Male or Female"),
                new CSVColumn("Insurance Coverage", null,							null),
                new CSVColumn("Other Insurance",	"^[0-9a-zA-Z_\\-\\.'() ]{1,15}$",	"up to 26 characters"),
                new CSVColumn("Status",				null,					null,		defaultValue: "CREATED"),
                new CSVColumn("Custom Field 1",		"^.{1,255}$",					"up to 255 characters"),
                new CSVColumn("Custom Field 2",		"^.{1,255}$",					"up to 255 characters"),
                new CSVColumn("Custom Field 3",		"^.{1,255}$",					"up to 255 characters"),
                new CSVColumn("Custom Field 4",		"^.{1,255}$",					"up to 255 characters"),
                new CSVColumn("Custom Field 5",		"^.{1,255}$",					"up to 255 characters"),
                new CSVColumn("Address",			"^.{1,80}$"),
                new CSVColumn("City",				"^.{1,40}$"),
                new CSVColumn("State",				"^.{1,40}$"),
                new CSVColumn("Zip Code",			"^.{1,10}$"),
                new CSVColumn("Country",			"^.{1,40}$"),
                new CSVColumn("Home Phone",			"^.{1,16}$"),
                new CSVColumn("Work Phone",			"^.{1,16}$"),
                new CSVColumn("Mobile Phone",		"^.{1,16}$"),
                new CSVColumn("Pager",				"^.{1,16}$"),
                new CSVColumn("Email",				"^.{1,41}$"),
                new CSVColumn("Sync Clock",			"^(0|1|FALSE|TRUE)$",				"1, 0, TRUE, or FALSE"),
                new CSVColumn("Number of Nights",	"^(1|3)$",						"1 or 3"),
                new CSVColumn("Bracelet Study",		"^(0|1|FALSE|TRUE)$",				"1, 0, TRUE, or FALSE")
            },
                HeaderRowIndex)
        {
        }

        /// <summary>
        /// Loads the file and the value-to-key maps of the lookup columns.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="path"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool TryLoad(ref dbRecord record, string path, out string message)
        {
            // Stored before parsing, because OutputResultFile later rewrites this same file.
            this.path = path;

            // The base loader parses the file; the lookup maps below depend on its rows.
            bool result = this.TryLoad(path, out message);
            if (!result)
                return false;

            //Properties offices, referringPhysicians, insurance_coverages, and statuses are maps from the CSV value to an integer key in the database.
            if (record.Profile["ROLE_NAME"].ToLower() != "administrator")
            {
                // The OFFICE profile entry is a comma-separated list that may be quoted. Quotes
                // are removed and empty entries dropped, so "\"3\",\"7\"" yields ["3","7"], and
                // these are compared with office key strings.
                allowedOffices = record.Profile["OFFICE"].Replace("\"", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (allowedOffices.Count == 0)
                {
                    message = "You have no allowed offices defined.";
                    return false;
                }
            }

            // Only active offices are loaded. Office names must be unique, so a repeated name
            // throws out of TryLoad.
            offices = LoadValueKeyTranslation(ref record, fieldName: "Office", tableName: "Office", valueName: "Name", keyName: "Office", activeColumn: "Active");
            // Providers are matched through the ProviderOffice link table with active links only.
            // Repeated names are allowed, and the first one for each office is kept.
            referringPhysicians = LoadValueKeyTranslation(ref record, fieldName: "Referring Physician", tableName: "Provider", valueName: "OrderedName", keyName: "Provider", isUniqueKey: false, manyToManyOffice: "ProviderOffice", manyToManyActiveColumn: "Active");
            // Insurance and status rows carry their own Office column. Rows with no office come
            // back as office 0 and act as global entries.
            insurances = LoadValueKeyTranslation(ref record, fieldName: "Insurance Coverage", tableName: "Insurance", valueName: "Name", keyName: "Insurance", isGlobalAndPerOffice: true, isManyToOneOffice: true);
            statuses = LoadValueKeyTranslation(ref record, fieldName: "Status", tableName: "Status", valueName: "StatusName", keyName: "Status", isGlobalAndPerOffice: true, isManyToOneOffice: true);

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Maps all values of certain rows to keys in the database. Fetches the map in a single query to save DB connections.
        /// 
        /// For example, on fieldName = "Office", tableName = "office" creates a dictionary with key = office's name and value = primary key in office table.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="tableName"></param>
        /// <param name="valueName"></param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        private Dictionary<string, NamedValues> LoadValueKeyTranslation(ref dbRecord record, string fieldName, string tableName, string valueName, string keyName, string activeColumn = null, bool isUniqueKey = true, bool isManyToOneOffice = false, bool isGlobalAndPerOffice = false, string manyToManyOffice = null, string manyToManyActiveColumn = null)
        {
            //A map from CSV value to database primary key
            Dictionary<string, NamedValues> valueKeyTranslations = new Dictionary<string, NamedValues>(StringComparer.OrdinalIgnoreCase);

            // These values go into the IN list below exactly as returned, so only values present
            // in the file are fetched.
            List<string> rawDistinctValues = GetDistinctValues(fieldName);
            if (rawDistinctValues == null)
                return null;

            // The aliases Key, Value and Office are the names the reader loop reads back.
            string strSQL = "SELECT T." + keyName + " AS [Key], T." + valueName + " AS [Value]";
            // Office-aware tables report the linked office, with 0 when there is no link; the
            // others always report 0.
            if (!string.IsNullOrEmpty(manyToManyOffice) || isManyToOneOffice)
                strSQL +=  ", ISNULL(O.Office,0) AS [Office]";
            else
                strSQL += ", 0 AS [Office]";
            strSQL += " FROM " + tableName + " T";

            // Many-to-one tables join Office on their own Office column. Many-to-many tables join
            // the link table on the shared key column.
            if (isManyToOneOffice)
                strSQL += " LEFT JOIN Office O ON O.Office = T.Office"; 
            else if (!string.IsNullOrEmpty(manyToManyOffice))
                strSQL += " LEFT JOIN " + manyToManyOffice + " O ON O." + keyName + " = T." + keyName; 

            strSQL += " WHERE T." + valueName + " IN (" + string.Join(",", rawDistinctValues) + ")";
           
            if (!string.IsNullOrEmpty(activeColumn))
                strSQL += " AND T." + activeColumn + " = 1";
            
            // When a link table has an active flag, inactive links are filtered out, which drops
            // that office pairing for the value.
            if (!string.IsNullOrEmpty(manyToManyOffice) && !string.IsNullOrEmpty(manyToManyActiveColumn)) 
                strSQL += " AND O." + manyToManyActiveColumn + " = 1";

            using (IDataReader dr = CommonDb.ExecuteReader(record.ConnectionString, strSQL))
            {
                while (dr.Read())
                {
                    string key = dr["Key"].ToString(); 
                    string value = dr["Value"].ToString();
                    string office = dr["Office"].ToString();

                    string mapKey;
                    NamedValues namedValues;
                    // Office-aware entries are keyed by office and value, so one name can map to a
                    // different key per office.
                    if (isManyToOneOffice || !string.IsNullOrEmpty(manyToManyOffice))
                    {
                        mapKey = OfficeNamedValues.GetDictionaryKey(office, value);
                        namedValues = new OfficeNamedValues(office);
                    }
                    else
                    {
                        mapKey = value;
                        namedValues = new NamedValues();
                    }
                    namedValues.PrimaryKey = key;
                    namedValues.NamedValue = value;

                    // The duplicate check uses mapKey, but the entry is stored under
                    // namedValues.DictionaryKey. GetOfficeOrGlobalPrimaryKey looks entries up by
                    // GetDictionaryKey(office, value), so these must agree.
                    if (valueKeyTranslations.ContainsKey(mapKey))
                    {
                        // For non-unique tables the first row read for a key wins and later ones
                        // are ignored.
                        if (isUniqueKey)
                            throw new Exception("The chosen value " + value + " is not unique in table " + tableName);
                    }
                    else
                        valueKeyTranslations.Add(namedValues.DictionaryKey, namedValues);
                }
            }

            return valueKeyTranslations;
        }

        /// <summary>
        /// Checks that every value has a mapping in the translations table.
        /// </summary>
        /// <param name="valueKeyTranslations"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private bool IsTranslationTableComplete(ref Dictionary<string, NamedValues> valueKeyTranslations, string fieldName, out string message)
        {
            // Stops at the first row whose cell fails IsValidCell and returns that row's message.
            for (int i = 0; i < RowCount; i++)
            {
                string cellValue = GetCell(i, fieldName);
                if ( !IsValidCell(ref valueKeyTranslations, i, fieldName, out message) )
                    return false;
            }

            message = string.Empty;
            return true;
        }


        /// <summary>
        /// Validates each file cell and then the entire row.
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public void ProcessAll(ref dbRecord record)
        {
            // Sized to RowCount so that results[i] lines up with data row i when the file is
            // rewritten.
            results = new string[RowCount];

            string message;
            for (int i = 0; i < RowCount; i++)
			{
                // The insert runs only after validation passes. message holds whichever step set
                // it last: the validation error, the insert error, or "Success".
                if (IsValidRow(ref record, i, out message) && InsertPatientFromRow(ref record, i, out message))
                    Succeeded++;
                else
                    Failed++;

                results[i] = message;
			}

            // Runs only after every row is handled, because it needs the full results array.
            OutputResultFile();
        }

        /// <summary>
        /// Validates the file cell of the specified row and field.
        /// </summary>
        /// <param name="valueKeyTranslations"></param>
        /// <param name="rowNum"></param>
        /// <param name="fieldName"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsValidCell(ref Dictionary<string, NamedValues> valueKeyTranslations, int rowNum, string fieldName, out string message)
        {
            string cellValue = GetCell(rowNum, fieldName);

            // An office must exist among the active offices and, for non-administrators, be among
            // the allowed office keys.
            if (fieldName == "Office")
            {
                if (!valueKeyTranslations.ContainsKey(cellValue))
                {
                    message = "Office '" + cellValue + "' in row " + FileRowNumber(rowNum).ToString() + " does not exist.";
                    return false;
                }

                if (allowedOffices != null && !allowedOffices.Contains(valueKeyTranslations[cellValue].PrimaryKey))
                {
                    // A disallowed office gets the same "does not exist" message as an unknown
                    // one.
                    message = "Office '" + cellValue + "' in row " + FileRowNumber(rowNum).ToString() + " does not exist.";
                    return false;
                }
            }
            else
            {
                // An empty lookup cell is accepted. Otherwise the value must resolve for the row's
                // office or globally, and with a null map it never resolves. Indexing offices here
                // relies on the Office cell having been validated first.
                if (! string.IsNullOrEmpty(cellValue) && GetOfficeOrGlobalPrimaryKey(valueKeyTranslations, cellValue, offices[GetCell(rowNum, "Office")].PrimaryKey) == "NULL")
                {
                    message = fieldName + " '" + cellValue + "' in row " + FileRowNumber(rowNum).ToString() + " does not exist.";
                    return false;
                }
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks that all cells are valid and the patient doesn't already exist.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsValidRow(ref dbRecord record, int i, out string message)
        {
            // Office is checked first so the later checks can index offices by this row's office.
            // The first failing check leaves its message and stops the rest.
            if (!( 
                IsValidCell(ref offices, i, "Office", out message)
            && IsValidCell(ref referringPhysicians, i, "Referring Physician", out message) 
            && IsValidCell(ref insurances, i, "Insurance Coverage", out message) )
            || !IsValidCell(ref statuses, i, "Status", out message))
                return false;	

            string office = offices[GetCell(i, "Office")].PrimaryKey;
            // Counts existing patients with this ID in the same office; a result above zero
            // rejects the row.
            string strSQL = MetastoreStrings.GetMetastoreStringFormat("sqlCheckChartID", CommonDb.PrepSQL(GetCell(i, "Patient ID")), office, string.Empty);
            
            if (int.Parse(CommonDb.ExecuteScalar(record.ConnectionString, strSQL).ToString()) > 0)
            {
                message = "Patient " + GetCell(i, "Patient ID") + " already exists for office " + GetCell(i, "Office");
                return false;
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Inserts a row of the patients table.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="output"></param>
        /// <returns>True if the insert succeeds.</returns>
        private bool InsertPatientFromRow(ref dbRecord record, int i, out string output)
        {
            // Each appended value must match this column order. The first value, Organization, is
            // always 1.
            string strSQL = string.Format(@"INSERT INTO Patient (Organization, ChartID, FirstName, LastName, Office, Provider, DOB, Gender, Insurance, Coverage,
                  Status, CustomField1, CustomField2, CustomField3, CustomField4, CustomField5,
                  AddressLine1, City, State, Zip, Country, HomePhone, WorkPhone, MobilePhone, Pager, Email, SetTime, NumberOfNights, BraceletStudy,
                  CreatedBy, CreateDate, LastModifiedBy, LastModifiedDate) VALUES (1,");

            // The office key was validated in IsValidRow, so this lookup finds it.
            string office = offices[GetCell(i, "Office")].PrimaryKey;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            try
            {
                strSQL += CommonDb.PrepSQL(GetCell(i, "Patient ID")) + ",";
                // "Smith, John" gives first name "John" and last name "Smith". A name without a
                // comma becomes the last name only, with a NULL first name.
                strSQL += CommonDb.PrepSQLNull(GetFirstName(GetCell(i, "Name"))) + ",";
                strSQL += CommonDb.PrepSQLNull(GetLastName(GetCell(i, "Name"))) + ",";
                strSQL += office + ",";
                // A null map yields NULL. An empty cell resolves to no entry, which also yields
                // NULL.
                strSQL +=  ( referringPhysicians == null ? "NULL," : GetOfficeOrGlobalPrimaryKey(referringPhysicians, GetCell(i, "Referring Physician"), office) + ",");
                strSQL += CommonDb.PrepSQLDateNull(GetCell(i, "Date of Birth")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Gender")) + ",";
                strSQL += ( insurances == null ? "NULL," : GetOfficeOrGlobalPrimaryKey(insurances, GetCell(i, "Insurance Coverage"), office) + ",");
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Other Insurance")) + ",";
                strSQL += ( statuses == null ? "NULL," : GetOfficeOrGlobalPrimaryKey(statuses, GetCell(i, "Status"), office) + ",");
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Custom Field 1")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Custom Field 2")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Custom Field 3")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Custom Field 4")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Custom Field 5")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Address")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "City")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "State")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Zip Code")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Country")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Home Phone")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Work Phone")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Mobile Phone")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Pager")) + ",";
                strSQL += CommonDb.PrepSQLNull(GetCell(i, "Email")) + ",";
                // The 0/1/TRUE/FALSE text allowed by the column patterns is converted to a bit
                // value here.
                strSQL += CommonDb.PrepSQLBitNull(GetCell(i, "Sync Clock")) + ",";
                strSQL += CommonDb.PrepSQLIntNull(GetCell(i, "Number of Nights"))  + ",";
                strSQL += CommonDb.PrepSQLBitNull(GetCell(i, "Bracelet Study"))  + ",";
                // The profile LOGIN is written unquoted into both CreatedBy and LastModifiedBy.
                strSQL += record.Profile["LOGIN"] + ",";
                strSQL += "'" + now + "',";
                strSQL += record.Profile["LOGIN"] + ",";
                strSQL += "'" + now + "')";

                CommonDb.ExecuteNonQuery(record.ConnectionString, strSQL);
                // This text becomes the row's Result cell in the rewritten file.
                output = "Success";
                return true;
            }
            catch (Exception e)
            {
                output = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Tries the row's office entry first, then the global office "0" entry, and otherwise
        /// returns the text NULL, which lands in the SQL as a null. Example: status "CREATED" with
        /// office 5 uses the office 5 entry if it exists, else the entry for office 0.
        /// </summary>
        private string GetOfficeOrGlobalPrimaryKey(Dictionary<string, NamedValues> valueKeyMap, string cellValue, string office)
        {
            if (valueKeyMap == null)
                return "NULL";

            if (valueKeyMap.ContainsKey(OfficeNamedValues.GetDictionaryKey(office, cellValue)))
                return valueKeyMap[OfficeNamedValues.GetDictionaryKey(office, cellValue)].PrimaryKey;

            if (valueKeyMap.ContainsKey(OfficeNamedValues.GetDictionaryKey("0", cellValue)))
                return valueKeyMap[OfficeNamedValues.GetDictionaryKey("0", cellValue)].PrimaryKey;

            return "NULL";
        }

        /// <summary>
        /// Returns the trimmed text after the first comma; anything after a second comma is
        /// dropped.
        /// </summary>
        private string GetFirstName(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.Contains(","))
                return null;

            return name.Split(',')[1].Trim();
        }

        /// <summary>
        /// Returns the text before the first comma, untrimmed. Without a comma the whole name is
        /// returned.
        /// </summary>
        private string GetLastName(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.Contains(","))
                return name;

            return name.Split(',')[0];
        }

        /// <summary>
        /// Intended to be executed after all rows are processed.
        /// </summary>
        private void OutputResultFile()
        {
            // Rebuilds the file line by line. Lines before the header get a trailing comma, the
            // header gets ",Result", and each data line gets its quoted result. This assumes each
            // data row is exactly one physical line, in the same order as the rows.
            string line;
            StringBuilder builder = new StringBuilder();
            using (StreamReader sr = new StreamReader(path))
            {
                for (int i = 0; i < HeaderRowIndex; i++)
			    {
			        if ((line = sr.ReadLine()) == null)
			            throw new Exception("There are not enough rows before the header.");
			        builder.AppendLine(line + ",");
			    }

                if ((line = sr.ReadLine()) == null)
                    throw new Exception("There are not enough rows before the header.");
                builder.AppendLine(line + ",Result");

                // Reads exactly RowCount more lines, so any lines after the last data row are
                // dropped from the rewritten file.
                for (int i = 0; i < RowCount; i++)
                {
                    if ((line = sr.ReadLine()) == null)
                        throw new Exception("There are not enough rows in the file.");

                    builder.AppendLine(line + ",\"" + results[i] + "\"");
                }
            }

            // Overwrites the imported file in place with the annotated copy.
            File.WriteAllText(path, builder.ToString());
        }
    }

}
