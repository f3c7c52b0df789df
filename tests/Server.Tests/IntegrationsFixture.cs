using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using Xunit;

namespace Server.Tests
{
    [CollectionDefinition("integrations")]
    public class IntegrationsCollection : ICollectionFixture<IntegrationsFixture>
    {
    }

    /// <summary>
    /// Runs the outside-services stand-in on a fresh data folder for each test, and each job in an
    /// application domain of its own (the jobs keep settings and answers in static fields), whose
    /// settings point at the stand-ins: the database answers from the test's script and logs to
    /// db.log, the services are the outside-services stand-in, mail is dropped in a folder.
    /// </summary>
    public class IntegrationsFixture : IDisposable
    {
        public const string Address = "http://127.0.0.1:18791/";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dradelor-integrations");
        private readonly OutsideServices.OutsideServer server;
        private int runs;

        public IntegrationsFixture()
        {
            // Starts System.Web and puts the test's own configuration back (see Waf).
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Waf).TypeHandle);
            Directory.CreateDirectory(Data);
            server = new OutsideServices.OutsideServer(Address, Data);
            server.Start();
        }

        public static string Data => Path.Combine(Root, "data");

        public void Reset(string dbScript)
        {
            foreach (var folder in new[] { Data, Path.Combine(Root, "mail") })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            File.Delete(Path.Combine(Root, "db.log"));
            File.WriteAllText(Path.Combine(Root, "db-script.txt"), dbScript);
        }

        public void Put(string relativePath, string content)
        {
            var path = Path.Combine(Data, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// A file the stand-in kept under received/, one entry a line.
        /// </summary>
        public string[] Received(string relativePath)
        {
            var path = Path.Combine(Data, "received", relativePath);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// The commands the database was sent, whitespace runs made one space.
        /// </summary>
        public string DbLog()
        {
            var path = Path.Combine(Root, "db.log");
            return File.Exists(path) ? Regex.Replace(File.ReadAllText(path), @"\s+", " ") : "";
        }

        /// <summary>
        /// The mails sent, as dropped in the pickup folder, soft line breaks joined.
        /// </summary>
        public List<string> Mails()
        {
            return Directory.GetFiles(Path.Combine(Root, "mail")).Select(f => File.ReadAllText(f).Replace("=\r\n", "").Replace("=\n", "")).ToList();
        }

        /// <summary>
        /// Runs the job in a new domain with the settings below, each "key=value" given replacing
        /// or adding one; returns what the job left in the domain's data under "result".
        /// </summary>
        public object Run(CrossAppDomainDelegate job, params string[] settings)
        {
            var values = new Dictionary<string, string>
            {
                ["dbProvider"] = "SqlServerStandIn",
                ["connectionString"] = "Script=" + Path.Combine(Root, "db-script.txt") + ";Log=" + Path.Combine(Root, "db.log"),
                ["baseUrl"] = "http://127.0.0.1/cloudpat/",
                ["calendlyBaseUrl"] = Address + "calendly",
                ["calendlyAccessTokenUrl"] = Address + "oauth/token",
                ["calendlyMaxHoursForward"] = "48",
                ["calendlyRequestPageSize"] = "2",
                ["brasaVikAvxBaseURL"] = Address + "brasavik",
                ["brasaVikAvxUsername"] = "avx",
                ["brasaVikAvxPassword"] = "avx-secret",
                ["brasaVikAvxIntegratorId"] = "cloudpat",
                ["brasaVikAvxSkipIfNoDataInLast90Days"] = "false",
                ["WP1Client"] = "CloudPAT",
                ["WP1Version"] = "5.2",
                ["WP1TestCompletionApi"] = "http://127.0.0.1/cloudpat/wp1done?token=",
                ["WP1Region"] = "US",
                ["WP1ErrorHandler"] = "email",
                ["WP1RetrySleep"] = "10",
                ["cpwsNotificationFailureEmail"] = "cpws-watch@clinic.test",
                ["cpwsNotificationMaxAttempts"] = "3",
                ["cpwsNotificationRetryInterval"] = "60000"
            };
            foreach (var setting in settings)
            {
                values[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
            }
            var config = Path.Combine(Root, "job" + ++runs + ".config");
            File.WriteAllText(config, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
" + string.Concat(values.Select(v => "    <add key=\"" + v.Key + "\" value=\"" + SecurityElement.Escape(v.Value) + "\" />\n")) + @"  </appSettings>
  <system.data>
    <DbProviderFactories>
      <add name=""SQL Server stand-in"" invariant=""SqlServerStandIn"" description=""Answers from a script"" type=""SqlServerStandIn.ScriptedFactory, SqlServerStandIn"" />
    </DbProviderFactories>
  </system.data>
  <system.net>
    <mailSettings>
      <smtp from=""cloudpat@127.0.0.1"" deliveryMethod=""SpecifiedPickupDirectory"">
        <specifiedPickupDirectory pickupDirectoryLocation=""" + Path.Combine(Root, "mail") + @""" />
      </smtp>
    </mailSettings>
  </system.net>
</configuration>
");
            var domain = AppDomain.CreateDomain("job" + runs, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(KeepOwnConfiguration);
                domain.DoCallBack(job);
                return domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Under Mono, System.Web puts its own configuration system in place of the domain's the
        /// first time it is used (as by HttpUtility), and that one does not read the domain's
        /// configuration file: it is started here and the domain's put back.
        /// </summary>
        private static void KeepOwnConfiguration()
        {
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var own = field?.GetValue(null);
            System.Web.HttpUtility.HtmlEncode("");
            field?.SetValue(null, own);
        }

        public static void Result(object value)
        {
            AppDomain.CurrentDomain.SetData("result", value);
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
