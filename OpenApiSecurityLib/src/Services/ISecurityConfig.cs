namespace OpenApiSecurityLib.Services
{
    /// <summary>
    ///     Holds the configuration for the security library.
    /// </summary>
    public interface ISecurityConfig
    {
        /// <summary>
        ///     The baseUrl used to get the certificate fingerprints.
        /// </summary>
        string BaseUrl { get; set; }

        /// <summary>
        /// Nothing in this contract validates HostUrl or LogOutUrl; they are plain settable
        /// strings.
        /// </summary>
        string HostUrl { get; set; }

        string LogOutUrl { get; set; }

        /// <summary>
        ///     The AuthServerUrl used to generate the JWT tokens from the OAuth 2.0 authorization code.
        /// </summary>
        string AuthServerUrl { get; set; }

        /// <summary>
        ///     The AppKey used to calculate the HMAC signature to securely send
        ///     a request to get the OAuth 2.0 token.
        /// </summary>
        string AppKey { get; set; }

        /// <summary>
        ///     The AppSecret used to calculate the HMAC signature to securely send
        ///     a request to get the OAuth 2.0 token.
        /// </summary>
        string AppSecret { get; set; }
    }
}
