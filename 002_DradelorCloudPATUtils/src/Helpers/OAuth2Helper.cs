using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    /// <summary>
    /// The token endpoint's answer.
    /// </summary>
    public class OAuth2Response
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }

    /// <summary>
    /// Gets tokens from an OAuth2 token endpoint with the refresh-token grant.
    /// </summary>
    public class OAuth2Helper
    {
        private readonly string tokenUrl;
        private readonly string clientId;
        private readonly string clientSecret;

        public OAuth2Helper(string tokenUrl, string clientId, string clientSecret)
        {
            this.tokenUrl = tokenUrl;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public OAuth2Response LastResponse { get; private set; }

        /// <summary>
        /// Posts the grant and keeps the answer in LastResponse; returns the new refresh token.
        /// </summary>
        public string GetNewRefreshToken(string refreshToken)
        {
            using (var client = new WebClient())
            {
                var form = new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken },
                    { "client_id", clientId },
                    { "client_secret", clientSecret }
                };
                var answer = Encoding.UTF8.GetString(client.UploadValues(tokenUrl, "POST", form));
                LastResponse = JsonConvert.DeserializeObject<OAuth2Response>(answer);
            }
            return LastResponse.refresh_token;
        }
    }
}
