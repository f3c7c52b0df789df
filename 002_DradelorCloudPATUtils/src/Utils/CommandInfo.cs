using System.Text;

namespace Dradelor.CloudPAT.Utils.Utils
{
    /// <summary>
    /// One command line of a helper executable. Switches and values are appended as given, so the
    /// switch constants supply their own spacing.
    /// </summary>
    public class CommandInfo
    {
        private readonly StringBuilder arguments = new StringBuilder();

        public CommandInfo(string exePath)
        {
            ExePath = exePath;
        }

        public string ExePath { get; private set; }

        public string Arguments
        {
            get { return arguments.ToString(); }
        }

        public void AddParameter(string parameter)
        {
            arguments.Append(parameter);
        }

        public void AddParameter(string parameter, string value)
        {
            arguments.Append(parameter).Append(value);
        }
    }
}
