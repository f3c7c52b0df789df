// Stand-in for SQL Server, which no machine here has and no package replaces: the script that answers
// the commands, and the log of every command received.
//
// Script file (connection string key Script), one rule after another:
//   # a comment
//   > regular expression       starts a rule for the commands whose text it matches (case ignored)
//   | Name:type | Name:type    the first | line is the header: column names, each with an optional type
//                              (int, long, bool, decimal, double, datetime, guid; string by default)
//   | 12 | Smith               each further | line is a row; NULL is a database null
//   = 3                        the count a non-query reports (the number of rows when not given)
// A command takes the first rule that matches it and was not used yet, or else the last rule that
// matches it; a command no rule matches gets no rows and a count of 0. A rule may also match the
// command's parameter values, written after its text as the log writes them ("  @Name = value").
// Log file (connection string key Log): each command's text and parameters, then what it was given,
// and the transactions begun, committed and rolled back; a blank line ends each entry.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal class Rule
    {
        public Regex Pattern;
        public DataTable Rows;
        public int? Count;
        public bool Used;
    }

    internal static class Script
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, List<Rule>> scripts = new Dictionary<string, List<Rule>>();

        /// <summary>
        /// The rows answering the command (none when no rule matches) and the count it reports.
        /// </summary>
        public static DataTable Answer(string scriptPath, string logPath, string commandText, IEnumerable<IDataParameter> parameters, out int count)
        {
            lock (sync)
            {
                var withValues = (commandText ?? string.Empty) + string.Concat(parameters.Select(p => "\n  " + p.ParameterName + " = " + p.Value));
                var matching = Load(scriptPath).Where(r => r.Pattern.IsMatch(commandText ?? string.Empty) || r.Pattern.IsMatch(withValues)).ToList();
                var rule = matching.FirstOrDefault(r => !r.Used) ?? matching.LastOrDefault();
                var rows = rule == null ? new DataTable() : rule.Rows.Copy();
                count = rule == null ? 0 : rule.Count ?? rows.Rows.Count;
                if (rule != null)
                {
                    rule.Used = true;
                }

                var entry = new StringBuilder(commandText).AppendLine();
                foreach (var parameter in parameters)
                {
                    entry.AppendFormat(CultureInfo.InvariantCulture, "  {0} = {1}", parameter.ParameterName, parameter.Value).AppendLine();
                }
                entry.AppendLine(rule == null ? "  -> no rule" : string.Format("  -> {0} row(s), count {1}", rows.Rows.Count, count));
                Log(logPath, entry.ToString());
                return rows;
            }
        }

        public static void Log(string logPath, string entry)
        {
            if (!string.IsNullOrEmpty(logPath))
            {
                lock (sync)
                {
                    File.AppendAllText(logPath, entry.TrimEnd() + Environment.NewLine + Environment.NewLine);
                }
            }
        }

        private static List<Rule> Load(string path)
        {
            List<Rule> rules;
            if (string.IsNullOrEmpty(path))
            {
                return new List<Rule>();
            }
            if (scripts.TryGetValue(path, out rules))
            {
                return rules;
            }
            rules = new List<Rule>();
            Rule rule = null;
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.StartsWith(">"))
                {
                    rule = new Rule { Pattern = new Regex(line.Substring(1).Trim(), RegexOptions.IgnoreCase | RegexOptions.Singleline), Rows = new DataTable() };
                    rules.Add(rule);
                }
                else if (rule != null && line.StartsWith("="))
                {
                    rule.Count = int.Parse(line.Substring(1).Trim(), CultureInfo.InvariantCulture);
                }
                else if (rule != null && line.StartsWith("|"))
                {
                    var cells = line.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                    if (rule.Rows.Columns.Count == 0)
                    {
                        foreach (var cell in cells)
                        {
                            var parts = cell.Split(':');
                            rule.Rows.Columns.Add(parts[0], TypeOf(parts.Length > 1 ? parts[1] : "string"));
                        }
                    }
                    else
                    {
                        rule.Rows.Rows.Add(cells.Select((c, i) => ValueOf(c, rule.Rows.Columns[i].DataType)).ToArray());
                    }
                }
            }
            scripts[path] = rules;
            return rules;
        }

        private static Type TypeOf(string name)
        {
            switch (name.Trim().ToLowerInvariant())
            {
                case "int": return typeof(int);
                case "long": return typeof(long);
                case "bool": return typeof(bool);
                case "decimal": return typeof(decimal);
                case "double": return typeof(double);
                case "datetime": return typeof(DateTime);
                case "guid": return typeof(Guid);
                default: return typeof(string);
            }
        }

        private static object ValueOf(string text, Type type)
        {
            if (text == "NULL")
            {
                return DBNull.Value;
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (type == typeof(bool))
            {
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
