/*
 * Drives an external analyzer executable whose path comes from constants and is handed to the
 * WpApi base. Each public method builds a command from an action flag plus source and destination
 * inputs. It then attaches the command to a new AnalyzerProcessHelper, stores that helper in the
 * inherited processHelper field and runs it. The two methods differ only in the action flag, and
 * processHelper holds the helper of whichever method ran last.
 */
using Dradelor.CloudPAT.Utils.Utils;
using Dradelor.CloudPAT.Utils.Wp.ProcessHelpers;
using CommandInfo = Dradelor.CloudPAT.Utils.Utils.CommandInfo;

namespace Dradelor.CloudPAT.Utils.Wp
{
    // ReSharper disable InconsistentNaming
    public class AnalyzerApi : WpApi
    {
        #region Constructor

        public AnalyzerApi(bool isServer = false) :
            base(Constants.Commands.ZzzPATAnalyzeReport.PathExe, isServer)
        {
        }

        #endregion // Constructor

        #region Public Methods

        /// <summary>
        /// Run Analysis only to generate analysis files.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        public void RunAnalysis(string source, string destination)
        {
            // A new helper is created for each call and replaces any earlier one held in
            // processHelper.
            processHelper = new AnalyzerProcessHelper();
            var commandInfo = new CommandInfo(exePath);
            // The action flag takes no value, so null is passed. It is added before the two
            // inputs.
            commandInfo.AddParameter(Constants.Commands.ZzzPATAnalyzeReport.Actions.RunAnalysisOnlyToGenerateAnalysisFiles, null);
            commandInfo.AddParameter(Constants.Commands.ZzzPATAnalyzeReport.Inputs.Source, source);
            commandInfo.AddParameter(Constants.Commands.ZzzPATAnalyzeReport.Inputs.Destination, destination);
            processHelper.CommandInfo = commandInfo;
            processHelper.RunCommand();
        }

        /// <summary>
        /// Generate Report.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        public void GenerateReport(string source, string destination)
        {
            processHelper = new AnalyzerProcessHelper();
            var commandInfo = new CommandInfo(exePath);
            // Same sequence as RunAnalysis, except that the action asks for analysis and a report
            // together.
            commandInfo.AddParameter(Constants.Commands.ZzzPATAnalyzeReport.Actions.RunAnalysisAndReport, null);
            commandInfo.AddParameter(Constants.Commands.ZzzPATAnalyzeReport.Inputs.Source, source);
            commandInfo.AddParameter(Constants.Commands.ZzzPATAnalyzeReport.Inputs.Destination, destination);
            processHelper.CommandInfo = commandInfo;
            processHelper.RunCommand();
        }

        #endregion // Public Methods
    }
}
