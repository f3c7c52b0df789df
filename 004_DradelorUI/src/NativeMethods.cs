namespace Dradelor.UI
{
    internal static class NativeMethods
    {
        private const int WM_APP = 0x8000;

        /// <summary>
        /// Window message asking the client to close when it is not processing.
        /// </summary>
        public static readonly int CloseIfCompleted = WM_APP + 1;
    }
}
