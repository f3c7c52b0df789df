// The host's part for the server-side code (002, 003), as the web application would play it: the
// settings (App.config) point at the stand-ins, a search rule is called with a dbFind, the daily
// study expiry job is started, and what they computed is printed.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Dradelor.CloudPAT.Utils.Rules;
using Dradelor.CloudPAT.Utils.StudiesExpire;
using WAFdbComponents;

namespace ServerExample
{
    public static class Program
    {
        public static int Main()
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db.log");
            File.Delete(log);

            // The request a dashboard widget sends: new patients of office 12 over 3 months.
            // Handed to the framework as the request it serves (under Mono a set HttpContext.Current
            // would turn the configuration to web.config).
            CurrentRequest.Request = new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "WAFForm.aspx",
                "_act=Query&_tab=Patient&_sea=PatientByWidgetSearch&_filter=NewPatients&_period=2003&_office=12", new StringWriter())).Request;

            var find = new dbFind
            {
                TableName = "Patient",
                SearchName = "PatientByWidgetSearch",
                ConnectionString = ConfigurationManager.AppSettings["connectionString"],
                ResubmitSearchURL = "WAFForm.aspx?_act=Query&_tab=Patient&_sea=PatientByWidgetSearch&_filter=NewPatients&_period=2003&_office=12",
                ResultNavigateURL = "WAFForm.aspx?_act=Open&_tab=Patient"
            };
            find.Profile["ROLE_NAME"] = "provider";
            find.Profile["LOGIN"] = "7";
            find.Profile["ORGANIZATION"] = "1";
            find.Profile["OFFICE"] = "12,14";
            foreach (var name in new[] { "ChartOrPatientID", "Insurance", "Study", "Status", "_office" })
            {
                find.Fields.Add(name);
            }
            find.Actions.Add("NonComplianceEmail");

            var rules = new PatientByWidgetSearchRules();
            Console.WriteLine("Rule PatientByWidgetSearchRules");
            Console.WriteLine("  CanDisplaySearch: " + rules.CanDisplaySearch(ref find));
            Console.WriteLine("  CanExecute:       " + rules.CanExecute(ref find));
            Console.WriteLine("  Result title:     " + find.ResultTitle);
            Console.WriteLine("  E-mail action:    " + find.Actions["NonComplianceEmail"].Url);
            Console.WriteLine("  Status filter:    " + find.Fields["Status"].FK_AdditionalWhereClause);
            Console.WriteLine("  Chart id column:  " + find.Fields["ChartOrPatientID"].DBColumnName);
            Console.WriteLine("  Join:             " + find.AlternateJoin.Trim());
            Console.WriteLine("  Preparation SQL:  " + find.PreparationSql.Split('\n').Length + " lines, declaring " + find.PreparationSql.Split('\n').First(l => l.Contains("TABLE")).Trim());

            var jobStart = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            Console.WriteLine("Job DailyProcess.CheckForExpiredStudies, as the database saw it:");
            new DailyProcess().CheckForExpiredStudies();
            foreach (var entry in File.ReadAllText(log).Substring(jobStart).Split(new[] { "\n\n", "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var text = Regex.Replace(entry.Trim(), @"\s+", " ");
                var answer = text.LastIndexOf(" -> ", StringComparison.Ordinal);
                Console.WriteLine("  " + (answer > 100 ? text.Substring(0, 97) + "..." + text.Substring(answer) : text));
            }
            Console.WriteLine("Every command sent is in " + log);
            return 0;
        }
    }
}
