/*
 * Runs the study viewer executable for one study, identified by a files path and an id. Both
 * methods create a new PatViewerProcessHelper, reject an empty path or id, and build the same two
 * inputs; the read-only variant only appends one input that has no value.
 */
using System;
using Dradelor.CloudPAT.Utils.Utils;
using Dradelor.CloudPAT.Utils.Wp.ProcessHelpers;

namespace Dradelor.CloudPAT.Utils.Wp
{
    public class ViewerApi : WpApi
    {
        public ViewerApi(bool isServer = false) : base(Constants.Commands.ZzzPatViewer.PathExe, isServer)
        {
        }

        public void ViewStudy(string filePath, string id)
        {
            processHelper = new PatViewerProcessHelper();

            // The helper is assigned before this check, so a rejected call still replaces
            // processHelper.
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(id))
            {
                throw new Exception("Invalid input parameters");
            }

            var vI = new CommandInfo(exePath);
            vI.AddParameter(Constants.Commands.ZzzPatViewer.Inputs.FilesPath, filePath);
            vI.AddParameter(Constants.Commands.ZzzPatViewer.Inputs.Id, id);
            processHelper.CommandInfo = vI;
            processHelper.RunCommand();
        }

        public void ViewStudyReadonly(string filePath, string id)
        {
            processHelper = new PatViewerProcessHelper();

            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(id))
            {
                throw new Exception("Invalid input parameters");
            }

            var vI = new CommandInfo(exePath);
            vI.AddParameter(Constants.Commands.ZzzPatViewer.Inputs.FilesPath, filePath);
            vI.AddParameter(Constants.Commands.ZzzPatViewer.Inputs.Id, id);
            // Readonly is added without a value, as a bare switch after the path and id.
            vI.AddParameter(Constants.Commands.ZzzPatViewer.Inputs.Readonly);
            processHelper.CommandInfo = vI;
            processHelper.RunCommand();
        }
    }
}
