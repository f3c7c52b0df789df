/*
 * Loads a CSV of IP ranges and inserts one CountryIPRange row per CSV row, linking each range to a
 * country. InsertAll first reads the Country table into a map from upper-cased ISO alpha-2 code to
 * country key. It then walks the rows in order, calling insertRecordFromRow for each. A row whose
 * code is not in the map is skipped, and its message is collected into the output. Any other
 * failure stops the run and reports how far it got. InsertAll sets connectionString and login,
 * which insertRecordFromRow reads, so InsertAll must be the entry point.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using WAFdbComponents;
using Dradelor.CloudPAT.Utils.Utils;
using  Dradelor.CloudPAT.Utils;

namespace Dradelor.CloudPAT.Utils.CSVLoaders
{
    /// <summary>
    /// Imports indexed IP ranges of various countries into the IPRange table.
    /// </summary>
    public class IPRangeLoader : CSVLoader
    {
        /// <summary>
        /// Case-insensitive, so a CSV code such as "us" matches the stored upper-cased "US".
        /// </summary>
        private Dictionary<string, int> countries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private string connectionString;
        private string login;

        /// <summary>
        /// Declares the four columns that the rows are read by through GetCell.
        /// </summary>
        public IPRangeLoader()
            : base(new List<CSVColumn> 
            {
                new CSVColumn("IPFrom"),
                new CSVColumn("IPTo"),
                new CSVColumn("ISO2"),
                new CSVColumn("Name")
            })
        {
        }

        /// <summary>
        /// Performs the entire process.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="login"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public bool InsertAll(string connectionString, string login, out string output)
        {
            this.connectionString = connectionString;
            this.login = login;

            //Get the countries from the database
            string strSQL = "SELECT Country, ISOAlpha2 FROM Country";

            try
            {
                using (IDataReader dr = CommonDb.ExecuteReader(connectionString, strSQL))
                {
                    while (dr.Read())
                    {
                        // Rows with a null or empty ISO code are skipped and never enter the map.
                        var country = dr.GetValueOrDefault<int>("Country");
                        var isoAlpha2 = dr.GetValueOrDefault<string>("ISOAlpha2");
                        if (string.IsNullOrEmpty(isoAlpha2))
                            continue;
                        isoAlpha2 = isoAlpha2.ToUpper();
                        // When two countries share a code, the first row read keeps the code.
                        if (!countries.ContainsKey(isoAlpha2))
                        {
                            countries.Add(isoAlpha2, country);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failed country read returns false before any row is inserted.
                output = "Failed to read country codes from database";
                return false;
            }

            //Add each insert statement
            StringBuilder outputBuilder = new StringBuilder();
            for (int i = 0; i < this.RowCount; i++)
            {
                if (!insertRecordFromRow(i, out output))
                {
                    // i counts the rows handled before the failing one, including skipped
                    // unknown-code rows; a failure at i = 3 with 10 rows reports "Inserted 3 of
                    // 10".
                    output = "Inserted " + i + " of " + this.RowCount.ToString() +
                        " rows. Stopped due to error on file row " + FileRowNumber(i).ToString() + ": " + output;
                    return false;
                }
                // Only skipped rows produce a non-empty message, so the final output lists just
                // the unknown codes.
                if (!string.IsNullOrEmpty(output))
                    outputBuilder.AppendLine(output);
            }

            output = outputBuilder.ToString();
            return true;
        }

        /// <summary>
        /// Inserts a row of the IPRange table.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="output"></param>
        /// <returns>True if the insert succeeds.</returns>
        private bool insertRecordFromRow(int i, out string output)
        {
            // The statement is built up by appending values in the same order as the column list.
            string strSQL = string.Format("INSERT INTO [CountryIPRange] (Country, IPFrom, IPTo, CreatedBy, CreateDate, LastModifiedBy, LastModifiedDate) VALUES (");
            // One timestamp serves as both the creation and the modification date.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            try
            {
                if (!countries.ContainsKey(GetCell(i, "ISO2")))
                {
                    output = "Couldn't get country code " + GetCell(i, "ISO2") + " for row " + FileRowNumber(i);
                    // Returning true lets InsertAll carry on past an unknown code rather than
                    // stopping.
                    return true;
                }
                strSQL += countries[GetCell(i, "ISO2")] + ",";
                // A non-numeric IP bound makes long.Parse throw, which lands in the catch and
                // stops the whole import.
                strSQL += long.Parse(GetCell(i, "IPFrom")) + ",";
                strSQL += long.Parse(GetCell(i, "IPTo")) + ",";
                // login is written unquoted into both CreatedBy and LastModifiedBy.
                strSQL += login + ",";
                strSQL += "'" + now + "',";
                strSQL += login + ",";
                strSQL += "'" + now + "')";

                CommonDb.ExecuteNonQuery(connectionString, strSQL);
                output = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                // The exception text becomes the reason that InsertAll appends after the row
                // count.
                output = e.Message;
                return false;
            }
        }
    }
}
