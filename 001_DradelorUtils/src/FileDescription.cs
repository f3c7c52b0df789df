namespace Dradelor.Utils
{
    /// <summary>
    /// One file the server gives for the device: Source is its name on the server, Destination its
    /// path on the device drive.
    /// </summary>
    public class FileDescription
    {
        public string Source { get; set; }
        public string Destination { get; set; }
        public bool IsOverwrite { get; set; }
    }
}
