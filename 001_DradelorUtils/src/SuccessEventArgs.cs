/*
 * Success payload that sets the code through the base one-argument constructor and then fills both
 * message strings.
 */
using Dradelor.Utils;

namespace Dradelor.Utils
{
    public class SuccessEventArgs : ReturnEventArgs
    {
        public SuccessEventArgs(ReturnCode returnCode, string header, string info) : base(returnCode)
        {
            HeaderMessage = header;
            InfoMessage = info;
        }
    }

}
