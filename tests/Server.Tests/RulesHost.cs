using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Dradelor.CloudPAT.Utils.Rules;
using WAFdbComponents;
using Xunit;

// The collections share the domain's configuration and the framework's current request.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    /// <summary>
    /// The rule tests share the current request (CurrentRequest.Request), so they run one at a time.
    /// </summary>
    [CollectionDefinition("Rules", DisableParallelization = true)]
    public class RulesCollection
    {
    }

    /// <summary>
    /// Plays the web framework for the rule tests: the request a rule reads, the records and searches
    /// it is handed, and a database stand-in script and log per test.
    /// </summary>
    internal static class Waf
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static int scripts;

        static Waf()
        {
            AppDomain.CurrentDomain.SetData(".appPath", Dir);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            Request("").Request.QueryString.ToString();
            // Under Mono, starting System.Web swaps in its web configuration, which outside a web
            // host reads machine.config only; the test's own configuration is put back.
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var client = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            if (field != null && client != null && !client.IsInstanceOfType(field.GetValue(null)))
            {
                field.SetValue(null, Activator.CreateInstance(client, true));
            }
        }

        /// <summary>
        /// Serves a request with this query string from a client at this address.
        /// </summary>
        public static HttpContext Request(string query, string clientAddress = "127.0.0.1")
        {
            var context = new HttpContext(new Client(query, clientAddress));
            CurrentRequest.Request = context.Request;
            return context;
        }

        /// <summary>
        /// A connection string whose database answers from these script lines
        /// (stubs/SqlServer/Script.cs).
        /// </summary>
        public static string Db(params string[] script)
        {
            var name = "rules-db-" + ++scripts;
            File.WriteAllLines(Path.Combine(Dir, name + ".txt"), script);
            File.Delete(Path.Combine(Dir, name + ".log"));
            return "Script=" + name + ".txt;Log=" + name + ".log";
        }

        /// <summary>
        /// The commands the database received, each on one line with its spaces collapsed.
        /// </summary>
        public static string[] Sent(string connectionString)
        {
            var log = Path.Combine(Dir, connectionString.Split(';')[1].Substring(4));
            return !File.Exists(log) ? new string[0] : File.ReadAllText(log).Split(new[] { "\n\n", "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => Regex.Replace(e.Contains("  -> ") ? e.Substring(0, e.LastIndexOf("  -> ")) : e, @"\s+", " ").Trim()).ToArray();
        }

        public static T Rule<T>(string className)
        {
            return (T)Activator.CreateInstance(typeof(CSVCleanUpRules).Assembly.GetType("Dradelor.CloudPAT.Utils.Rules." + className), true);
        }

        /// <summary>
        /// A record of the signed-in login 7 (organization 1, offices 12 and 14) with fields given
        /// as "Name" or "Name=Value".
        /// </summary>
        public static dbRecord Record(string connectionString, string role, params string[] fields)
        {
            var record = new dbRecord { ConnectionString = connectionString, Profile = Profile(role) };
            Add(record.Fields, fields);
            return record;
        }

        public static dbFind Find(string connectionString, string role, string table, params string[] fields)
        {
            var find = new dbFind { ConnectionString = connectionString, Profile = Profile(role), TableName = table };
            Add(find.Fields, fields);
            return find;
        }

        public static dbRecord Linked(this dbRecord record, string formName, string field, string rowAction)
        {
            var linked = record.LinkedRecords.Add(new dbRecord { FormName = formName });
            linked.Fields.Add(field);
            linked.RowActions.Add(rowAction);
            return record;
        }

        private static srvProfile Profile(string role)
        {
            var profile = new srvProfile();
            profile["ROLE_NAME"] = role;
            profile["LOGIN"] = "7";
            profile["ORGANIZATION"] = "1";
            profile["OFFICE"] = "\"12\",\"14\"";
            return profile;
        }

        private static void Add(FieldCollection collection, string[] fields)
        {
            foreach (var field in fields)
            {
                var parts = field.Split(new[] { '=' }, 2);
                collection.Add(parts[0]).Value = parts.Length > 1 ? parts[1] : string.Empty;
                collection[parts[0]].OriginalValue = collection[parts[0]].Value;
            }
        }

        private class Client : SimpleWorkerRequest
        {
            private readonly string address;

            public Client(string query, string address) : base("/", Dir, "wafForm.aspx", query, new StringWriter())
            {
                this.address = address;
            }

            public override string GetRemoteAddress()
            {
                return address;
            }
        }
    }
}
