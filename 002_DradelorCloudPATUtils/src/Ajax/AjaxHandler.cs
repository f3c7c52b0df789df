/*
 * Handles a small command-style request: ProcessRequest reads the cmd parameter, maps it onto
 * AjaxCommand, runs the matching private method and writes that method's string result to the
 * response. With no cmd, an empty string is written. Each handler builds its JSON text by hand,
 * escaping values with HttpUtility.JavaScriptStringEncode.
 */
using System;
using System.Web;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Ajax
{
    public enum AjaxCommand
    {
        Test =0
    }
    public class SelectItem
    {
        public int id { get; set; }
        public string name { get; set; }
    }
    public class SelectNamedItem
    {
        public string id { get; set; }
        public string name { get; set; }
    }
    public class AjaxHadler
    {
        private srvProfile profile;
        private HttpRequest request;
        private HttpResponse response;
        private string strCmd;
        private AjaxCommand cmd;

        public AjaxHadler(srvProfile profile, HttpRequest request, HttpResponse response)
        {
            this.profile = profile;
            this.request = request;
            this.response = response;
        }

        public void ProcessRequest()
        {
            bool bOutput = true;
            string obj = string.Empty;
            strCmd = request["cmd"];
            if (!string.IsNullOrEmpty(strCmd))
            {
                // Enum.Parse is case-sensitive here and throws ArgumentException for a name it
                // does not know. A numeric string such as "7" parses without error, matches no
                // case and leaves obj empty.
                cmd = (AjaxCommand)Enum.Parse(typeof(AjaxCommand), strCmd);
                switch (cmd)
                {                    
                    case AjaxCommand.Test:
                        {
                            obj = Test(profile,request["p1"]);
                        }
                        break;                  
                }
            }
            if (bOutput)
                response.Write(obj);
        }
        private string Test(srvProfile profile, string p1)
        {
            if (string.IsNullOrEmpty(p1))
                throw new ArgumentNullException("p1");
            // For p1 "ab" the text written is {"Rez":"ab22"}; a null or empty p1 throws instead.
            return "{\"Rez\":\"" + HttpUtility.JavaScriptStringEncode(p1 + "22") + "\"}";
        }
        /// <summary>
        /// Builds one "name":"value" pair, with both parts escaped and the value turned to text by
        /// Convert.ToString.
        /// </summary>
        private static string jsonVal(string name, object v)
        {
            return "\"" + HttpUtility.JavaScriptStringEncode(name) + "\":\"" + HttpUtility.JavaScriptStringEncode(Convert.ToString(v)) + "\"";
        }
    }
}
