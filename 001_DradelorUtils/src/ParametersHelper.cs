/*
 * Reads launch parameters. QueryString joins the command-line arguments and takes the text after
 * "?", and GetQueryStringParameters parses that text into name-value pairs. getPrevArgsIfExists
 * reads a two-line file of saved arguments and returns them while they are less than 30 minutes
 * old.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using Dradelor.CloudPAT.Utils;

namespace Dradelor.Utils
{
    public class ParametersHelper
    {
        /// <summary>
        /// Joins all command-line arguments, including the executable path, and returns the text
        /// after the first "?", or an empty string when there is no "?".
        /// </summary>
        public static string QueryString
        {
            get
            {
                // Check to see if there is anything in the regular "Query String" arguments
                string[] cmdArgs = Environment.GetCommandLineArgs();

                if (cmdArgs != null && cmdArgs.Length > 0)
                {
                    // Arguments are joined with no separator. Example: "app.exe" and "x?token=a"
                    // give "app.exex?token=a", and the result is "token=a".
                    var queryString = String.Join("", cmdArgs);

                    if (queryString?.IndexOf("?") >= 0)
                    {
                        return queryString.Substring(queryString.IndexOf("?") + 1);
                    }
                }
                
                return String.Empty;
            }
            // Assignments are discarded, and the getter always recomputes the value from the
            // command line.
            set { }
        }

        public static NameValueCollection GetQueryStringParameters(string prevArgsFile)
        {
            NameValueCollection nameValueCollection = new NameValueCollection();
            nameValueCollection = HttpUtility.ParseQueryString(ParametersHelper.QueryString);
            return nameValueCollection;
        }

        private static string getPrevArgsIfExists(string prevArgsFile)
        {
            if(File.Exists(prevArgsFile))
            {
                string[] prevArgsLines = File.ReadAllLines(prevArgsFile);
                if(prevArgsLines.Length > 1)
                {
                    DateTime time = new DateTime(1800,1,1);
                    // TryParse writes DateTime.MinValue on failure, replacing the 1800 value, so
                    // an unreadable time counts as stale.
                    DateTime.TryParse(prevArgsLines[0], out time);
                    if (time > DateTime.Now.AddMinutes(-30))
                    {
                        return prevArgsLines[1];
                    }
                }
                File.Delete(prevArgsFile);
            }

            return null;
        }
    }
}
