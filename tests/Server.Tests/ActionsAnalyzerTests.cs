/*
 * Checks the server-side analysis path. RPATAnalyserHelper prepares a study folder with site
 * settings, logo, report templates and patient data, resets a study that is analysed again, and
 * runs RPatAnalyser. AnalyzerApi runs the analysis and the report as two separate calls. The
 * constructor writes a template under the configured analyzerPath and stores a logo and a report
 * object, which then turn up in the study's source folder. Each test gets a new study folder from
 * Study, and database work is checked through the statements in Log.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dradelor.CloudPAT.Utils.Wp;
using Dradelor.CloudPAT.Utils.Wp.ProcessHelpers;
using Xunit;

namespace Server.Tests
{
    public class ActionsAnalyzerTests : ActionsTest
    {
        public ActionsAnalyzerTests()
        {
            // The report templates RPatAnalyser gets, where the analyzerPath setting names them.
            var templates = Directory.CreateDirectory(Path.Combine(ConfigurationManager.AppSettings["analyzerPath"], @"Reports\XMLReports\")).FullName;
            File.WriteAllText(Path.Combine(templates, "template.xml"), "<Template />");
            // Both objects are stored under SleepReport, and the study folder receives them by
            // these file names.
            PutObject("SleepReport/logo-12.png", "logo");
            PutObject("SleepReport/report-12.xml", "<Report />");
        }

        /// <summary>
        /// The study folder gets the site's settings, logo, report files and patient, the study is
        /// reset for its re-analysis, and RPatAnalyser analyses it.
        /// </summary>
        [Fact]
        public void StudyIsPreparedAndAnalysedByRPatAnalyser()
        {
            var study = Study("77");
            var helper = new RPATAnalyserHelper();
            string message;

            // With false as the sixth argument, the study is reset with sp_SetUpStudyForRerun; 5
            // is both the rerun user and AnalysedBy, and SN-1 and 1234 are passed to the patient
            // XML lookup.
            Assert.True(helper.PrepareAndCallAnalysis(study, "5", "77", "501", null, false, "SN-1", "1234", out message), message);

            Assert.Equal(0, helper.LastAnalysisRunReturnCode);
            // The ini holds the site's settings section by section, with a blank line after each
            // section except the last.
            Assert.Equal(new[]
            {
                "[AnalysisParams]", "AHI4PercentDesat=1", "ODI3PercentDesat=1", "ShowAHIODI4PercentReport=1", "CustomReportOXIPulseRateChart=0",
                "FlagActivatePacemaker=1", "", "[StatisticsParams]", "SnoreThreshold=45", "USASite=1", "TNTIndex=0", "", "[ReportParams]",
                "Header1=Riverside Sleep Clinic", "SecondaryReportType=1", "PrimaryLanguage=9", "DateFormat=MM/dd/yyyy", "PDFNumberOfPages=3",
                "Logo=1", "MetricMeasurementSystem=0", "", "[StudyParams]", "EnableBracelet=1", "SetBraceletOn=0", "EnableMultiNight=1", "SynchWP200Clock=0"
            }, File.ReadAllLines(study + @"\source\SiteConfiguration.ini"));
            Assert.Equal("logo", File.ReadAllText(Path.Combine(study, "source", "logo-12.png")));
            // The stored report file and the template from analyzerPath end up side by side in
            // XMLReports.
            Assert.Equal(new[] { "report-12.xml", "template.xml" }, Directory.GetFiles(Path.Combine(study, "source", @"XMLReports\")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Contains("EXEC sp_GetPatientXmlForStudy '77','SN-1','1234'", Log());
            Assert.Contains("EXEC sp_SetUpStudyForRerun '77', '5'", Log());
            // The statistics record the study, the user 5 from the second argument, the 4% AHI
            // desat setting and the patient.
            Assert.Equal("<Statistics><Study>77</Study><Action>f</Action><AHIDesat>4%</AHIDesat><AnalysedBy>5</AnalysedBy><Patient><Name>Ann Lee</Name></Patient></Statistics>",
                XElement.Load(Path.Combine(study, "Results", "statistics.xml")).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// A site with no AHI desat gives RPatAnalyser an empty argument in its place.
        /// </summary>
        [Fact]
        public void EmptyAhiDesatKeepsItsPlaceAmongTheArguments()
        {
            var study = Study("76");
            string message;

            Assert.True(new RPATAnalyserHelper().PrepareAndCallAnalysis(study, "5", "76", "501", null, true, null, null, out message), message);
            // AHIDesat is present but empty, directly before AnalysedBy, so the arguments after it
            // did not shift.
            Assert.Contains("<AHIDesat></AHIDesat><AnalysedBy>5</AnalysedBy>", XElement.Load(Path.Combine(study, "Results", "statistics.xml")).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// A new study whose patient cannot be read fails with RPatAnalyser's message and is not
        /// reset first.
        /// </summary>
        [Fact]
        public void FailedAnalysisGivesTheAnalysersMessage()
        {
            var helper = new RPATAnalyserHelper();
            string message;

            // With true as the sixth argument, no rerun reset is logged, even though the analysis
            // fails.
            Assert.False(helper.PrepareAndCallAnalysis(Study("78"), "5", "78", "502", null, true, null, null, out message));

            // The analyser's return code is kept on the helper after the run, and its message
            // comes back through the out parameter.
            Assert.Equal(0x80, helper.LastAnalysisRunReturnCode);
            Assert.Equal("Analysis encounter error while processing patient XML file", message);
            Assert.DoesNotContain("sp_SetUpStudyForRerun", Log());
        }

        /// <summary>
        /// zzzPATAnalyzeReport analyses a study into the results folder and makes its report; a
        /// study without a patient file raises the analyzer's message.
        /// </summary>
        [Fact]
        public void AnalyzerMakesTheAnalysisAndTheReport()
        {
            var source = Study("79");
            File.WriteAllText(Path.Combine(source, "patient.dat"), "patient");
            var results = Path.Combine(source, "results");
            var api = new AnalyzerApi();

            // RunAnalysis writes the statistics only; GenerateReport is a separate call that adds
            // report.txt.
            api.RunAnalysis(source, results);
            Assert.True(File.Exists(Path.Combine(results, "statistics.xml")));
            Assert.False(File.Exists(Path.Combine(results, "report.txt")));
            api.GenerateReport(source, results);
            Assert.True(File.Exists(Path.Combine(results, "report.txt")));

            // Study 80 has no patient.dat, so RunAnalysis throws a plain Exception carrying the
            // tool's name and message.
            var error = Assert.Throws<Exception>(() => api.RunAnalysis(Study("80"), results));
            Assert.Equal("zzzpatanalyzereport.exe: Analysis cannot find patinet file", error.Message);
        }

        private static string Study(string name)
        {
            // A GUID suffix makes every folder new, so nothing from an earlier run leaks in; the
            // source subfolder exists because the prepared files are written into it.
            var folder = Path.Combine(ActionsFixture.Folder, "studies", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "source"));
            return folder;
        }
    }
}
