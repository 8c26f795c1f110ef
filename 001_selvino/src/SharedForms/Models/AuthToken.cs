using Newtonsoft.Json;

namespace SharedForms.Models
{
    /// <summary>
    /// The OAuth token from "oauth/token", stored under the same JSON names.
    /// </summary>
    public class AuthToken
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Lifetime in seconds.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }
}
