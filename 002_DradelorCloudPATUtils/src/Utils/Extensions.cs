/*
 * Extension helpers for arrays, template strings, data records and XML documents. ReplaceTokens
 * applies ReplaceToken once per dictionary entry to fill {name} placeholders case-insensitively.
 * The NullSafeGetter readers turn database nulls into defaults, and the XML readers return null or
 * an empty array when a tag is missing or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WAFdbComponents;
using System.Web.Script.Serialization;
using System.Data;
using System.Xml;
using System.Data.SqlClient;
using CommonObjects;
using System.Xml.Linq;
using System.Web.Util;
using System.Data.OleDb;
using System.Web.UI;
using System.Globalization;

namespace Dradelor.CloudPAT.Utils.Utils
{
    public static class Extensions
    {
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            // {1,2,3,4}.SubArray(1,2) gives {2,3}; a range past the end of the source makes
            // Array.Copy throw.
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
        public static string ReplaceTokens(this string text, Dictionary<string, string> fields)
        {
            foreach (KeyValuePair<string, string> field in fields)
            {
                // Entries are applied in dictionary order, so a value that itself contains another
                // entry's {token} may be replaced by a later entry.
                text = ReplaceToken(text, field.Key, field.Value);
            }

            return text;
        }

        public static string ReplaceToken(this string text, string tokenName, string value)
        {
            string spacing;
            // A space written inside the braces asks for a space on that side only when the value
            // is non-empty: "Dr.{ Name}" with "Doe" gives "Dr. Doe", and with an empty value gives
            // "Dr.".
            if (string.IsNullOrEmpty(value))
            {
                value = string.Empty;
                spacing = string.Empty;
            }
            else
            {
                spacing = " ";
            }

            // The four brace forms are distinct strings, so each replacement only touches its own
            // form.
            text = CommonDefs.Replace(text, "{" + tokenName + "}", value, StringComparison.OrdinalIgnoreCase);
            text = CommonDefs.Replace(text, "{" + tokenName + " }", value + spacing, StringComparison.OrdinalIgnoreCase);
            text = CommonDefs.Replace(text, "{ " + tokenName + "}", spacing + value, StringComparison.OrdinalIgnoreCase);
            text = CommonDefs.Replace(text, "{ " + tokenName + " }", spacing + value + spacing, StringComparison.OrdinalIgnoreCase);
            return text;
        }
    }

    public static class NullSafeGetter
    {
        public static T GetValueOrDefault<T>(this IDataRecord row, string fieldName)
        {
            int ordinal = row.GetOrdinal(fieldName);
            return row.GetValueOrDefault<T>(ordinal);
        }

        public static T GetValueOrDefault<T>(this IDataRecord row, int ordinal)
        {
            // A DBNull gives default(T), e.g. null or 0; a stored type other than T, such as an
            // int column read as long, fails the unboxing cast.
            return (T)(row.IsDBNull(ordinal) ? default(T) : row.GetValue(ordinal));
        }

        public static string GetValueOrEmptyString(this IDataRecord row, string fieldName)
        {
            int ordinal = row.GetOrdinal(fieldName);
            return row.GetValueOrEmptyString(ordinal);
        }

        public static bool GetBoolValue(this IDataRecord row, string fieldName)
        {
            int ordinal = row.GetOrdinal(fieldName);
            // This reader has no null handling, unlike the others here.
            return row.GetBoolean(ordinal);
        }

        public static string GetValueOrEmptyString(this IDataRecord row, int ordinal)
        {
            // A non-null value that is not a string fails the cast.
            return (string)(row.IsDBNull(ordinal) ? string.Empty : row.GetValue(ordinal));
        }

        public static string GetTagStringOrNull(this XmlDocument doc, string name)
        {
            // Only the first element with this tag is read; when there is none, Item(0) is null
            // and so is the result.
            return doc.GetElementsByTagName(name)?.Item(0)?.InnerText;
        }

        public static bool? GetTagBoolOrNull(this XmlDocument doc, string name)
        {
            string str = doc.GetTagStringOrNull(name);
            if (str == null) return null;
            // Only the exact lowercase "yes" is true; "Yes" or "true" give false, and a missing
            // tag gives null.
            if (str == "yes") return true;
            return false;
        }

        /// <summary>
        /// The value has a dot as decimal separator whatever the server's culture. When acceptZero
        /// is false, zero and negative values also give null.
        /// </summary>
        public static double? GetTagDoubleOrNull(this XmlDocument doc, string name, bool acceptZero = true)
        {
            string str = doc.GetTagStringOrNull(name);
            double result;
            // A missing tag gives a null string, which TryParse rejects, so the method returns
            // null.
            if (double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result) && (acceptZero || result > 0))
            {
                return result;
            }

            return null;
        }

        public static DateTime? GetTagDateTimeOrNull(this XmlDocument doc, string name, string format)
        {
            string str = doc.GetTagStringOrNull(name);
            DateTime result;
            // The text must match the format exactly, under invariant culture, or null is
            // returned.
            if (DateTime.TryParseExact(str, format, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }

            return null;

        }

        public static string[] GetTagStringArray(this XmlDocument doc, string name)
        {
            string str = doc.GetElementsByTagName(name)?.Item(0)?.InnerText;
            if (str == null)
            {
                return new string[] { };
            }

            // Splitting on "\n" leaves "\r" on each line until the Trim below; for " a\r\n\r\n b
            // ", the "\r"-only line is dropped and the result is ["a","b"].
            string[] lines =
            str.Split(new[] { "\n" },
            StringSplitOptions.RemoveEmptyEntries).Where(a => !String.IsNullOrWhiteSpace(a)).ToArray();

            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].Trim();
            }
            return lines;
        }

    }
}
