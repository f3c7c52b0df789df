namespace Dradelor.CloudPAT.Utils.Models
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    /// <summary>
    /// Defines the captcha response object returned by the verify-captcha service.
    /// </summary>
    public class CaptchaResponse
    {
        /// <summary>
        /// Maps the JSON fields "success" and "error-codes" from the verify response.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// This may be null when the response has no error-codes field.
        /// </summary>
        [JsonProperty("error-codes")]
        public List<string> ErrorMessage { get; set; }
    }
}
