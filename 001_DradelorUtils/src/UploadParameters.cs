/*
 * Data holders for upload settings. UploadParameters carries codes, file names and flags, and also
 * a list of UploadFileDescription entries, each with a key, a value, a required flag and a minimum
 * number of nights.
 */
using System.Collections.Generic;

namespace Dradelor.Utils
{
    public class UploadFileDescription
    {
        public int Key { get; set; }
        public string Value { get; set; }
        public bool IsRequired { get; set; }
        public int MinNumNights { get; set; }

        // For key, value pair serialization of json data
        public UploadFileDescription()
        {
        }
    }


    /// <summary>
    /// UploadParameters
    /// </summary>
    public class UploadParameters : IParameters
    {
        public int ReturnCode { get; set; }
        // For Error and ErrorDescription keys in json response
        public int ErorCode { get; set; }
        public string ErrorDescription { get; set; }

        public string Label { get; set; }
        public string FirstCheck { get; set; }

        public string ReadyFile { get; set; }

        public string ZeroFile { get; set; }

        public int ZeroNumber { get; set; }

        public bool IsDebug { get; set; }

        public bool IsZip { get; set; }

        public int NumNightsOffset { get; set; }
        public string NumNightsFile { get; set; }

        /// <summary>
        /// The list starts empty, and a caller or deserializer can replace the whole list through
        /// the setter.
        /// </summary>
        public List<UploadFileDescription> FilesList { get; set; }

        public string ReadyFile2 { get; set; }

        /// <summary>
        /// Creating FilesList here lets callers add entries without a null check. The base() call
        /// goes to object, because IParameters is an interface.
        /// </summary>
        public UploadParameters() : base()
        {
            FilesList = new List<UploadFileDescription>();
        }
    }
}
