using Dradelor.CloudPAT.Utils.Utils;
using Newtonsoft.Json;

namespace Dradelor.CloudPAT.Utils
{
    public static class Serialize
    {
        /// <summary>
        /// The object as JSON, with the settings of Converter.
        /// </summary>
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value, Converter.Settings);
        }
    }
}
