// Stand-in for the product's web framework (WAF), a host program to be had nowhere. It holds only
// the types and members this project's code calls: here the framework's exception and text helpers.
using System;
using System.Text;

namespace WAFdbComponents
{
    public class WafException : Exception
    {
        public WafException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public static class CommonDefs
    {
        /// <summary>
        /// True for "1", "true", "yes", "on" and "-1" in any letter case; false otherwise.
        /// </summary>
        public static bool StringToBoolean(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1":
                case "-1":
                case "true":
                case "yes":
                case "on":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Replaces every occurrence of oldValue, compared as comparison says.
        /// </summary>
        public static string Replace(string text, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldValue))
            {
                return text;
            }
            var result = new StringBuilder();
            var start = 0;
            int index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
