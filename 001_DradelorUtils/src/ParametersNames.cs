/*
 * Holds the parameter names that Options uses as keys. GetValues collects the value of every
 * public field by reflection.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Dradelor.Utils
{
    public static class ParametersNames
    {
        public const string LABEL = "Label";
        public const string FIRST_CHECK = "Firstcheck";
        public const string READY_FILE = "Readyfile";
        public const string ZERO_FILE = "Zerofile";
        public const string ZERO_NUMBER = "Zeronumber";
        public const string FILE_URL = "Files";
        public const string DESTINATION = "Destinations";
        public const string IS_OVERWRITE = "IsOverwriteFiles";
        public const string COPY_FILE = "Copyfiles";
        public const string IS_DEBUG = "IsDebug";
        public const string COMPRESS_ENCRYPT = "COMPRESS_ENCRYPT";
        public const string ENCRYPTION_KEY = "ENCRYPTION_KEY";
        public const string ACTION = "action";
        public const string TOKEN = "token";

        public static List<string> GetValues()
        {
            List<string> result = new List<string>();
            // GetFields returns the public fields, consts included. Any public field added here
            // joins the list, and it must be a string or the cast below throws. Values must stay
            // distinct, or Options' Add throws on the duplicate.
            FieldInfo[] fields = typeof(ParametersNames).GetFields();
            foreach (FieldInfo field in fields)
            {
                string value = (string)field.GetValue(null);
                result.Add(value);
            }
            return result;
        }

    }
}
