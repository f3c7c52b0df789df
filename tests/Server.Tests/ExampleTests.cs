/*
 * Runs the built ServerExample.exe as a child process and checks its exit code and several printed
 * lines. The folder is found by replacing tests/Server.Tests with examples/Server in the test's
 * base directory. Both projects must therefore build to the same relative output path.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Server.Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// The example host calls a search rule and starts the study expiry job on the stand-ins.
        /// </summary>
        [Fact]
        public void ExampleRunsRuleAndJobOnTheStandIns()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "Server.Tests"), Path.Combine("examples", "Server"));
            var start = new ProcessStartInfo(Path.Combine(folder, "ServerExample.exe"))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var example = Process.Start(start))
            {
                // Reading the whole output before WaitForExit keeps a full pipe from stalling the
                // child.
                var output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();

                Assert.Equal(0, example.ExitCode);
                Assert.Contains("Result title:     List of Patients 3 months, in Riverside Sleep Clinic (Austin, TX), referred by All providers, CPAP under 30 days", output);
                Assert.Contains("UPDATE Patient SET Office = 90 WHERE Patient in (501,502) -> 0 row(s), count 2", output);
                Assert.Contains("COMMIT", output);
            }
        }
    }
}
