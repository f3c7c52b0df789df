namespace Dradelor.CloudPAT.Utils.WP1.Classes
{
    /// <summary>
    /// The answer of every WP1 call. Message is the status code ("100" for success).
    /// </summary>
    public class WP1Response
    {
        public bool IsError { get; set; }
        public string Message { get; set; }
        public Credentials Credentials { get; set; }
    }

    /// <summary>
    /// The endpoints a device link call returns; the code hands them on as they come.
    /// </summary>
    public class Credentials
    {
    }
}
