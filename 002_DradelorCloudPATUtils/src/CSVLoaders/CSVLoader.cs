/*
 * Loads a comma-delimited file into memory and checks it against a list of CSVColumn definitions.
 * TryLoad skips the lines before the header, maps the lowercased, trimmed header names to schema
 * columns, and then validates each data row and stores it keyed by header name. Schema columns
 * that are missing from the file but have a default are answered from a separate default map. The
 * accessors depend on the maps that a successful TryLoad builds. Row indexes are zero-based over
 * the data rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using static WAFdbComponents.SystemStrings;
using static WAFdbComponents.CommonDb;

namespace Dradelor.CloudPAT.Utils.CSVLoaders
{
    /// <summary>
    /// Cell lookups fall back from the file's value, to the schema default, to null.
    /// </summary>
    public class CSVLoader
    {
        // Schema
        private List<CSVColumn> schema;

        // Data
        private List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
        public int RowCount { get; private set; }
        private int headerRowIndex;
        private string[] headers;
        private Dictionary<string, CSVColumn> headerMap;
        private Dictionary<string, string> defaultValueMap;
        /// <summary>
        /// The number of fields in the header, counting blank and unknown columns; every data row
        /// must have exactly this many.
        /// </summary>
        private int rowLength;

        /// <summary>
        /// Passing true for mustBeInOrder always throws.
        /// </summary>
        public CSVLoader(List<CSVColumn> schema, int headerRowIndex = 0, bool mustBeInOrder=false)
        {
            if (mustBeInOrder)
            {
                throw new Exception("Not implemented");
            }
            this.headerRowIndex = headerRowIndex;
            this.schema = schema;
        }

        /// <summary>
        /// Loading stops at the first header or row error and returns its message. Rows accepted
        /// before the error stay in rows.
        /// </summary>
        public virtual bool TryLoad(string path, out string message)
        {
            using (var parser = new TextFieldParser(path))
            {
                var rowNumber = 0;
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");

                while (!parser.EndOfData)
                {
                    if (rowNumber < headerRowIndex)
                    {
                        parser.ReadLine();
                    }
                    else if (rowNumber == headerRowIndex)
                    {
                        if (!TrySetHeaderMap(parser.ReadFields(), out message))
                        {
                            return false;
                        }
                    }
                    else
                    {

                        if (!TrySetRow(parser.ReadFields(), rowNumber, out message))
                        {
                            return false;
                        }
                    }
                    rowNumber++;
                }

                // Example: with headerRowIndex 1, one preamble line, a header and 3 data rows,
                // rowNumber ends at 5, giving 5-1-1=3. An empty file gives -1, which is reported
                // as a missing header.
                this.RowCount = rowNumber - this.headerRowIndex - 1;
                if (this.RowCount < 0)
                {
                    message = "No header was found on row " + (headerRowIndex + 1) + " of the file.";
                    return false;
                }
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// A field that is neither in the file nor defaulted still returns true, with a null
        /// output; only a row index above the last row fails.
        /// </summary>
        public bool TryGetCell(int row, string fieldName, out string output)
        {
            if (row > (this.RowCount - 1))
            {
                output = "Row number " + row + " is out of range. There are " + this.RowCount + " rows, so row must be between 0 and " + (RowCount-1);
                return false;
            }

            // Normalized the same way as the headers and the schema names, so lookups ignore case
            // and surrounding spaces.
            var finalFieldName = fieldName.ToLower().Trim();

            if (this.headerMap.ContainsKey(finalFieldName))
            {
                output =  this.rows.ElementAt(row)[finalFieldName];
            }
            else if (this.defaultValueMap.ContainsKey(finalFieldName))
            {
                output = this.defaultValueMap[finalFieldName];
            }
            else
            {
                output = null;
            }
            return true;
        }

        public string GetCell(int row, string fieldName)
        {
            string result;
            if (!TryGetCell(row, fieldName, out result))
            {
                throw new Exception(result);
            }

            return result;
        }

        /// <summary>
        /// Returns null for a field that is unknown and has no default. A defaulted field gives a
        /// single-element list; a file column gives each distinct value after PrepSQLNull.
        /// </summary>
        public List<string> GetDistinctValues(string fieldName)
        {
            var finalFieldName = fieldName.ToLower().Trim();

            // return quoted, if needed
            if (!headerMap.ContainsKey(finalFieldName))
            {
                if (defaultValueMap.ContainsKey(finalFieldName))
                {
                    return new List<string> { PrepSQLNull(defaultValueMap[finalFieldName]) };
                }

                return null;
            }

            return this.rows.Select(r => PrepSQLNull(r[finalFieldName])).Distinct().ToList();
        }

        public int FileRowNumber(int rowIndex)
        {
            return rowIndex + headerRowIndex + 2;
        }

        #region Validations
        /// <summary>
        /// Replaces each header in the parsed array with its normalized form, so TrySetRow can look
        /// up columns by position. It stores each matched column's position in the shared CSVColumn
        /// instance. Duplicates are rejected only among schema headers; repeated blank or unknown
        /// headers are allowed.
        /// </summary>
        private bool TrySetHeaderMap(string[] headers, out string message)
        {
            headerMap = new Dictionary<string, CSVColumn>();
            defaultValueMap = new Dictionary<string, string>();
            this.headers = headers;

            int i = 0;

            for (; i < headers.Length; i++)
            {
                var currentHeader = headers[i].ToLower().Trim();
                this.headers[i] = currentHeader;

                if (string.IsNullOrEmpty(currentHeader) || !schema.Exists(h => h.Name == currentHeader))
                {
                    continue;
                }

                if (headerMap.ContainsKey(currentHeader))
                {
                    message = "Header " + headers[i] + " appears more than once.";
                    return false;
                }

                var columnSchema = schema.First(h => h.Name == currentHeader);
                columnSchema.ColumnNumber = i;
                headerMap.Add(currentHeader, columnSchema);
            }

            // After the loop, i equals headers.Length.
            rowLength = i;

            var missingMandatory = schema.FindAll(c => c.IsMandatory && !headerMap.ContainsKey(c.Name));

            if (missingMandatory != null && missingMandatory.Count > 0)
            {
                message = "Missing the following mandatory columns: "
                          + string.Join(", ", missingMandatory.Select(c => c.Name));
                return false;
            }

            // Only schema columns absent from the file go into the default map. For present
            // columns, empty cells get the default through GetFinalValue.
            var defaultsFields = schema.FindAll(c => !string.IsNullOrEmpty(c.DefaultValue) && !headerMap.ContainsKey(c.Name));

            defaultsFields.ForEach(h => defaultValueMap.Add(h.Name, h.DefaultValue));

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// The reported row number is the zero-based record count plus one, so it counts skipped
        /// and header lines too.
        /// </summary>
        private bool TrySetRow(string[] row, int rowNumber, out string message)
        {
            // Check number of columns
            if (row.Length != this.rowLength)
            {
                message = "Based on header, rows must have " + this.rowLength + " columns, but row number " + (rowNumber + 1)
                            + " has " + row.Length + " columns.";
                return false;
            }

            var currentRowDictionary = new Dictionary<string, string>();

            for (var i = 0; i < row.Length; i++)
            {
                var currentHeader = headers[i];

                // Ignore columns with headers not used
                if (string.IsNullOrEmpty(currentHeader) || !headerMap.ContainsKey(currentHeader))
                {
                    continue;
                }


                // The default is applied before validation, so an empty mandatory cell that has a
                // default passes.
                var value = headerMap[currentHeader].GetFinalValue(row[i]);
                // Verify whether value is valid
                if (!headerMap[currentHeader].IsValid(value, out message))
                {
                    message = "Error on row " + (rowNumber + 1) + ": " + message + ".";
                    return false;
                }

                // Add to current row Dictionary
                currentRowDictionary.Add(currentHeader, value);
            }

            this.rows.Add(currentRowDictionary);
            message = string.Empty;
            return true;
        }

        #endregion
    }

    /// <summary>
    /// The name is normalized on construction so it matches the normalized headers.
    /// </summary>
    public class CSVColumn
    {
        public string Name { get; }
        private string regex;
        private string requiredFormat;
        private string fKTable;
        private string fKTableKey;
        private string fKTableValue;
        public bool IsMandatory { get; }
        public string DefaultValue { get; }
        public int ColumnNumber { get; set; }

        public CSVColumn(string name, string regex = null, string requiredFormat = null, bool isMandatory = false, string fKTable = null, string fKTableKey = null, string fKTableValue = null, string defaultValue = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new Exception("Cannot assign a null or empty CSV column name");
            }

            this.Name = name.ToLower().Trim();
            this.regex = regex;
            this.requiredFormat = requiredFormat;
            this.IsMandatory = isMandatory;
            this.fKTable = fKTable;
            this.fKTableKey = fKTableKey;
            this.fKTableValue = fKTableValue;
            DefaultValue = defaultValue;
        }

        public string GetFinalValue(string value)
        {
            // Only a null or empty value is replaced; a value made only of spaces is kept as it
            // is.
            return (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(DefaultValue)) ? DefaultValue : value;
        }

        /// <summary>
        /// Empty values return early, so the date and regex checks apply only to non-empty values.
        /// "{DATE}" is a marker that switches to an exact parse with the system date format and the
        /// invariant culture. Regex.IsMatch succeeds on a match anywhere in the value unless the
        /// pattern is anchored. requiredFormat is used only in the error text.
        /// </summary>
        public bool IsValid(string value, out string message)
        {
            // Check Mandatory first
            if (string.IsNullOrEmpty(value))
            {
                if (IsMandatory)
                {
                    message = "No value was provided for mandatory field " + Name + ".";
                    return false;
                }

                message = string.Empty;
                return true;
            }

            if (regex == "{DATE}")
            {
                DateTime outputValue;
                if (DateTime.TryParseExact(value, GetSystemString("FIELD_DISPLAYFORMAT_DATE"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out outputValue))
                {
                    message = string.Empty;
                    return true;
                }

                message = "Accepted value for " + Name + " is date in format "
                      + GetSystemString("FIELD_DISPLAYFORMAT_DATE") + ".";
                return false;
            }

            if (!string.IsNullOrEmpty(regex) && !Regex.IsMatch(value, regex))
            {
                message = "Accepted value for " + Name + " is " + this.requiredFormat + ".";
                return false;
            }
            message = string.Empty;
            return true;
        }
    }
}
