/*
 * Plain settable holder for the ISecurityConfig values. SsoService reads BaseUrl, HostUrl and
 * LogOutUrl for SAML, and AuthServerUrl, AppKey and AppSecret for the token exchange.
 */
using OpenApiSecurityLib.Services;

namespace OpenApiSecurityLib.Models
{
    /// <summary>
    /// Security Configuration
    /// </summary>
    public class SecurityConfig : ISecurityConfig
    {               
        public string BaseUrl { get; set; }

        public string HostUrl { get; set; }


        public string LogOutUrl { get; set; }
       
        public string AppUrl { get; set; }

        public string AuthServerUrl { get; set; }

        public string AppKey { get; set; }

        public string AppSecret { get; set; }
    }
}
