using System;

namespace Dradelor.Utils
{
    /// <summary>
    /// Carries the exception behind an Error event.
    /// </summary>
    public class ControllerEventArgs : EventArgs
    {
        public ControllerEventArgs(Exception ex)
        {
            ControllerException = ex;
        }

        public Exception ControllerException { get; private set; }
    }
}
