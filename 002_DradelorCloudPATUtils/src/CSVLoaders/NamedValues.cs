/*
 * NamedValues pairs a value with its primary key and exposes a lookup key. The office subclass
 * prefixes the office, so equal values in different offices get distinct keys.
 */
namespace Dradelor.CloudPAT.Utils.CSVLoaders
{
    public class NamedValues
    {
        public string NamedValue { get; set; }

        public string PrimaryKey { get; set; }

        public virtual string DictionaryKey { get { return NamedValue; } }
    }

    public class OfficeNamedValues : NamedValues
    {
        public OfficeNamedValues(string office)
        {
            Office = office;
        }

        public string Office { get; set; }

        public override string DictionaryKey { get { return GetDictionaryKey(Office, NamedValue); } }

        /// <summary>
        /// The key is the office, a fixed separator, then the value.
        /// </summary>
        public static string GetDictionaryKey(string Office, string NamedValue)
        {
            return Office + "|~|~|" + NamedValue;
        }
    }
}
