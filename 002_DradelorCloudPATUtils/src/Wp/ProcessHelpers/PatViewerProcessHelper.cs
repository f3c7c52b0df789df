/*
 * Maps exit codes of the viewer executable to exceptions: 0 passes, -1 means the process could not
 * be created, and any other code throws with text from the 1–6 table. Codes 1–2 share one message
 * and codes 4–6 share another.
 */
using System;
using System.Collections.Generic;

namespace Dradelor.CloudPAT.Utils.Wp.ProcessHelpers
{
    public class PatViewerProcessHelper : Helpers.ProcessHelper
    {
        public PatViewerProcessHelper()
        {
            errorMessages = new Dictionary<int, string>
            {
                {0, "Successful"},
                {1, "Viewer provided with wrong parameters, {0}"},
                {2, "Viewer provided with wrong parameters, {0}"},
                {3, "Viewer detected patient identifier mismatch, {0}"},
                {4, "Viewer failed to view the study. Close the window and retry operation. If problem persists, {0}"},
                {5, "Viewer failed to view the study. Close the window and retry operation. If problem persists, {0}"},
                {6, "Viewer failed to view the study. Close the window and retry operation. If problem persists, {0}"}
            };
        }

        public override void checkResult(int exitCode)
        {
            var fullErrorMessage = @"zzzPATViewer.exe: {0}";

            switch (exitCode)
            {
                case 0:
                    break;
                case -1:
                    // Unlike in the analyzer helper, the -1 text goes through the same prefix
                    // format as the table messages instead of being written out in full.
                    throw new Exception(string.Format(fullErrorMessage, "Problem with creating process"));
                default:
                    throw new Exception(string.Format(fullErrorMessage, getErrorMessage(exitCode)));
            }
        }
    }
}
