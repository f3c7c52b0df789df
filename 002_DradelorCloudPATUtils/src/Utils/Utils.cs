using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Returns top-level files only. A null or empty path gives an empty list, and a folder
        /// that does not exist throws DirectoryNotFoundException.
        /// </summary>
        public static List<string> GetAllFileNames(string folderPath)
        {
            var filePaths = new List<string>();

            if (!string.IsNullOrEmpty(folderPath))
            {
                // Get all files
                DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
                FileInfo[] files = directoryInfo.GetFiles();

                // Collect the full name of each file
                foreach (FileInfo file in files)
                {
                    filePaths.Add(file.FullName);
                }
            }

            return filePaths;
        }

        /// <summary>
        /// ADO.NET treats a parameter holding plain null as unset, so null is mapped to
        /// DBNull.Value to send SQL NULL.
        /// </summary>
        public static object ValueOrNull(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            return value;
        }

        /// <summary>OUTPATIENTS-177
        /// Calculate number of miliseconds until given time of day
        /// for example: till next 6 pm.
        /// timeOfDay should be passed in as "HH:mm" 24-hour format
        /// </summary>
        /// <param name="timeOfDay">The time of day as a string in 24-hour format as HH:mm</param>
        /// <param name="nextTimeOfDay">The next occurrence of the given time of day</param>
        /// <returns>Milliseconds until the next occurrence of the given time of day</returns>
        public static double GetNextTimeOfDayAndInterval(string timeOfDay, out DateTime nextTimeOfDay)
        {
            // ParseExact throws FormatException unless the text is exactly two-digit hours, a
            // colon and two-digit minutes.
            var tod = DateTime.ParseExact(timeOfDay, "HH:mm", CultureInfo.InvariantCulture).TimeOfDay;
            nextTimeOfDay = DateTime.Today.Add(tod);
            // Uses the local clock. For example, at 17:00 with "18:00" the result is 3,600,000 ms.
            double ms = (nextTimeOfDay - DateTime.Now).TotalMilliseconds;
            // If the time today is in the past, get the time for next day
            if (ms < 1000)
            {
                ms += new TimeSpan(24, 0, 0).TotalMilliseconds;
                nextTimeOfDay = nextTimeOfDay.AddDays(1.0);
            }

            return ms;
        }
    }
}
