using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dradelor.CloudPAT.Utils.Utils;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// Runs one helper executable, waits for it and hands its exit code to checkResult, which
    /// throws for the codes the tool reports as errors.
    /// </summary>
    public abstract class ProcessHelper
    {
        protected Dictionary<int, string> errorMessages = new Dictionary<int, string>();

        public CommandInfo CommandInfo { get; set; }

        /// <summary>
        /// Returns the exit code; a process that could not be started is an error.
        /// </summary>
        public int RunCommand()
        {
            int exitCode;
            try
            {
                var startInfo = new ProcessStartInfo(CommandInfo.ExePath.Replace('\\', Path.DirectorySeparatorChar), CommandInfo.Arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                // A Unix exit status is one byte: sign-extend it so that negative codes come back.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    exitCode = (sbyte)exitCode;
                }
            }
            catch (Exception)
            {
                // -1 stands for a process that could not be started: the helpers that know it
                // report it; for the others the start failure itself comes out.
                checkResult(-1);
                throw;
            }

            checkResult(exitCode);
            return exitCode;
        }

        public abstract void checkResult(int exitCode);

        /// <summary>
        /// The message for the exit code, or for each of its flags when the code combines several;
        /// "" when none is known. A {0} in a message is filled with the code.
        /// </summary>
        public string getErrorMessage(int exitCode)
        {
            string message;
            if (!errorMessages.TryGetValue(exitCode, out message))
            {
                var flags = errorMessages.Where(m => m.Key > 0 && (exitCode & m.Key) == m.Key).Select(m => m.Value);
                message = exitCode > 0 ? string.Join("; ", flags) : "";
            }
            return string.Format(message, "contact support (error code " + getExitCodeAsString(exitCode) + ")");
        }

        protected virtual string getExitCodeAsString(int exitCode)
        {
            return exitCode.ToString();
        }
    }
}
