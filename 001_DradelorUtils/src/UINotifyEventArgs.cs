/*
 * Event data with a notification text, extra information and a highlight flag, all unset until the
 * sender assigns them.
 */
using System;

namespace Dradelor.Utils
{
    public class UINotifyEventArgs : EventArgs
    {
        public string NotifyMsg { set; get; }
        public string AdditionalInfo { set; get; }
        public bool IsHighlighted { set; get; }

        public UINotifyEventArgs()
        {

        }
    }
}
