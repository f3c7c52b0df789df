/*
 * Exposes static properties that read the application's appSettings section on each access; the
 * connection string is required, and the date formats fall back to fixed patterns.
 */
using System;
using System.Configuration;

namespace Dradelor.Extensions.Common
{
    public static class AppSettings
    {
        public static string ConnectionString
        {
            get
            {
                string connStr = ConfigurationManager.AppSettings["connectionString"];
                // A missing key and an empty value are treated alike, failing at first use instead
                // of returning null.
                if (string.IsNullOrEmpty(connStr))
                {
                    throw new InvalidOperationException("App setting 'connectionString' is not specified.");
                }

                return connStr;
            }
        }

        public static string DefaultDateFormat
        {
            get
            {
                string dateFormat = ConfigurationManager.AppSettings["DateFormat"];
                // An empty or absent setting yields the default; the same rule applies below.
                if (string.IsNullOrEmpty(dateFormat))
                {
                    return "dd/MMM/yyyy";
                }

                return dateFormat;
            }
        }

        public static string DefaultDateTimeFormat
        {
            get
            {
                string dateTimeFormat = ConfigurationManager.AppSettings["DateTimeFormat"];
                if (string.IsNullOrEmpty(dateTimeFormat))
                {
                    return "dd/MMM/yyyy HH:mm:ss";
                }

                return dateTimeFormat;
            }
        }
    }
}
