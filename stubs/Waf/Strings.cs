// Stand-in for the product's web framework (WAF), a host program to be had nowhere: its system
// strings (formats, paths) and metastore strings (texts and SQL templates). Both are read from plain
// key files shipped with it, WAF.SystemStrings.txt and WAF.MetastoreStrings.txt beside WAF.dll, one
// KEY=value a line; lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace WAFdbComponents
{
    internal static class KeyFile
    {
        public static Dictionary<string, string> Read(string fileName)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var path = Path.Combine(Path.GetDirectoryName(typeof(KeyFile).Assembly.Location), fileName);
            if (!File.Exists(path))
            {
                return values;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var separator = line.IndexOf('=');
                if (line.StartsWith("#") || separator < 1)
                {
                    continue;
                }
                values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Replace("\\n", "\n");
            }
            return values;
        }
    }

    public static class SystemStrings
    {
        private static readonly Lazy<Dictionary<string, string>> values = new Lazy<Dictionary<string, string>>(() => KeyFile.Read("WAF.SystemStrings.txt"));

        /// <summary>
        /// The string, or null when the key is unknown.
        /// </summary>
        public static string GetSystemString(string key)
        {
            return GetSafeSystemString(key, null);
        }

        public static string GetSafeSystemString(string key, string defaultValue)
        {
            string value;
            return values.Value.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The stand-in has one language, so the localised string is the string.
        /// </summary>
        public static string GetSystemStringLocalized(string key)
        {
            return GetSystemString(key);
        }

        public static string GetSystemStringLocalized(string key, srvProfile profile)
        {
            return GetSystemString(key);
        }
    }

    public static class MetastoreStrings
    {
        private static readonly Lazy<Dictionary<string, string>> values = new Lazy<Dictionary<string, string>>(() => KeyFile.Read("WAF.MetastoreStrings.txt"));

        /// <summary>
        /// The text, or the key itself when it is unknown.
        /// </summary>
        public static string GetMetastoreString(string key)
        {
            string value;
            return values.Value.TryGetValue(key, out value) ? value : key;
        }

        /// <summary>
        /// Reads the text from the given metastore document (an element whose id attribute is the
        /// key, with the text in its value attribute or its content), else from the key file.
        /// </summary>
        public static string GetMetastoreString(string key, XmlDocument metastore)
        {
            var node = metastore == null ? null : metastore.SelectSingleNode("//*[@id='" + key.Replace("'", "") + "']");
            if (node == null)
            {
                return GetMetastoreString(key);
            }
            var value = node.Attributes["value"];
            return value != null ? value.Value : node.InnerText;
        }

        /// <summary>
        /// The text filled with args; a metastore document given as the last argument is the
        /// source of the text.
        /// </summary>
        public static string GetMetastoreStringFormat(string key, params object[] args)
        {
            var metastore = args.LastOrDefault() as XmlDocument;
            if (metastore != null)
            {
                return string.Format(GetMetastoreString(key, metastore), args.Take(args.Length - 1).ToArray());
            }
            return string.Format(GetMetastoreString(key), args);
        }
    }
}
