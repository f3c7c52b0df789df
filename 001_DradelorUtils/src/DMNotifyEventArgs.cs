using System;

namespace Dradelor.Utils
{
    /// <summary>
    /// A message from the drive manager for the user interface.
    /// </summary>
    public class DMNotifyEventArgs : EventArgs
    {
        public string NotifyMsg { set; get; }
        public string AdditionalInfo { set; get; }
        public bool IsHighlighted { set; get; }
    }
}
