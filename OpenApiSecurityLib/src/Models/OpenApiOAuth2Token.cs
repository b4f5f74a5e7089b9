/*
 * Holder for an OAuth 2.0 access token and refresh token with their lifetimes and expiry times.
 * Nothing here keeps the durations and dates consistent.
 */
using System;

namespace OpenApiSecurityLib.Models
{
    public class OpenApiOAuth2Token
    {
        public string AccessToken { get; set; }
        public int ExpiresIn { get; set; }
        public string Type { get; set; }
        public DateTime ExpireDate { get; set; }
        public string RefreshToken { get; set; }
        public int RefreshTokenExpiresIn { get; set; }
        public DateTime RefreshTokenExpireDate { get; set; }
    }
}
