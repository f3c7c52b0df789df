/*
 * Event payload that pairs a ReturnCode with optional header and info text. IController's Exit
 * event carries it, and SuccessEventArgs extends it.
 */
using Dradelor.Utils;
using System;


namespace Dradelor.Utils
{
    public class ReturnEventArgs : EventArgs
    {
        public string HeaderMessage { get; set; }
        public string InfoMessage { get; set; }

        public ReturnCode Code { get; set; }

        public ReturnEventArgs()
        {
        }

        /// <summary>
        /// Leaves both message strings null, so set them afterwards if the receiver displays text.
        /// </summary>
        public ReturnEventArgs(ReturnCode returnCode)
        {
            Code = returnCode;
        }
        public ReturnEventArgs(ReturnCode returnCode, string header, string info)
        {
            this.Code = returnCode;
            this.HeaderMessage = header;
            this.InfoMessage = info;
        }
    }

}
