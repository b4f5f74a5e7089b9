using System;

namespace OpenApiSecurityLib.Models
{
    /// <summary>
    /// Token completed event args.
    /// </summary>
    public class AuthenticationTokenCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Saml token.
        /// </summary>
        public string AuthenticationToken { get; private set; }

        /// <summary>
        /// Gets the authorization code.
        /// </summary>
        public string AuthorizationCode { get; private set; }
       

        private object Error { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AuthenticationTokenCompletedEventArgs(string authenticationToken, string authorizationCode,object error)
        {
            // SsoService raises the completion only when AuthenticationToken is non-empty. It
            // exchanges only AuthorizationCode, and raises LoginError if that code is blank.
            AuthenticationToken = authenticationToken;
            AuthorizationCode = authorizationCode;
            Error = error;
        }
    }
}
