/*
 * Plain data classes for the WP1 device calls, with settable properties and no logic. A
 * registration request carries its error handling, retry count and PIN type in a nested Policy.
 * The auth request and the link request have the same three fields.
 */
namespace Dradelor.CloudPAT.Utils.WP1.Classes
{
    public class WP1DeviceRegistrationRequest
    {
        public string Sn { get; set; }
        public string Pin { get; set; }
        public string Client { get; set; }
        public string Version { get; set; }
        public string EmailForNotifications { get; set; }
        public string TestCompletionApi { get; set; }
        public string Region { get; set; }
        public string CompanyCode { get; set; }
        /// <summary>
        /// Nothing here creates the Policy, so it stays null unless the caller sets it.
        /// </summary>
        public Policy Policy { get; set; }
    }

    public class Policy
    {
        public string ErrorHandler { get; set; }
        public int NumberOfRetries { get; set; }
        public string PinType { get; set; }
    }

    public class WP1GetDeviceAuthRequest
    {
        public string Pin { get; set; }
        public string Client { get; set; }
        public string Version { get; set; }
    }

    public class WP1GetDeviceLinkRequest
    {
        public string Pin { get; set; }
        public string Client { get; set; }
        public string Version { get; set; }
    }
}
