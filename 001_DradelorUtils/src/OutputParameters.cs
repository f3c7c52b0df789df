/*
 * Holds a run's results. IntegrationManager sends only ReturnCode, Drive and Log to the server,
 * and FilesList starts as an empty list.
 */
using System.Collections.Generic;

namespace Dradelor.Utils
{
    public class OutputParameters
    {

        public int ReturnCode { set; get; }

        public string Drive { set; get; }

        public List<FileDescription> FilesList { set; get; }

        public string Log { set; get; }

        public int ErrorCode { set; get; }

        public string ErrorMessage { set; get; }

        public OutputParameters()
        {
            FilesList = new List<FileDescription>();
        }
    }
}
