/*
 * Newtonsoft.Json binding for an OAuth 2.0 token endpoint response, mapping snake_case JSON fields
 * to properties.
 */
using System;
using Newtonsoft.Json;

namespace OpenApiSecurityLib.Models
{
    [JsonObject]
    public class OpenApiOAuth2TokenResponse
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "base_uri")]
        public string BaseUri { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty(PropertyName = "refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty(PropertyName = "refresh_token_expires_in")]
        public int RefreshTokenExpiresIn { get; set; }
        
        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }
        
        /// <summary>
        /// This property has no JsonProperty name, so it binds only to a JSON member named
        /// ExpireDate. When the response lacks that member, it keeps its default value until set in
        /// code.
        /// </summary>
        public DateTime ExpireDate { get; set; }
    }
}
