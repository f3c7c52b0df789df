using System;

namespace Dradelor.Utils
{
    /// <summary>
    /// Common result body returned by the server; a ReturnCode of 0 is treated as success
    /// throughout the client.
    /// </summary>
    [Serializable]
    public class HttpErrorResult
    {
        /// <summary>
        /// number returned by remote server : ReturnCodeTypesEnum returned by remote server
        /// </summary>
        public int ReturnCode { set; get; }

        /// <summary>
        /// Error code returned by the remote server : inner code
        /// </summary>
        public int ErrorCode { set; get; }

        /// <summary>
        /// Error description returned by the remote server.
        /// </summary>
        public string ErrorDescription { set; get; }
    }
}
