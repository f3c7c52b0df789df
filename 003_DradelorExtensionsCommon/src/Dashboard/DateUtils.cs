/*
 * Extension methods that turn a DateTime into text, using the date or date-time format string held
 * in AppSettings.
 */
using System;

namespace Dradelor.Extensions.Common.Dashboard
{
    public static class DateUtils
    {
        public static string GetFormattedDate(this DateTime datetime)
        {
            return datetime.ToString(AppSettings.DefaultDateFormat);
        }

        public static string GetFormattedDateTime(this DateTime datetime)
        {
            return datetime.ToString(AppSettings.DefaultDateTimeFormat);
        }
    }
}
