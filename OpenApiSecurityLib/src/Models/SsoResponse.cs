/*
 * Reads the result of an SSO page shown in a WebView2. ParseHtmlAsync runs two scripts: one reads
 * the Application-State meta tag, whose content is matched by regexes for state, service and
 * federated, and one reads a Base64 token attribute from the body. The token is decoded to UTF-8
 * and kept only if it parses as XML. Only then is the AuthorizationCode attribute value pulled
 * from the SAML Response by XPath. The results go into an immutable SsoResponse.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.Wpf;

namespace OpenApiSecurityLib.Models
{
    public class SsoResponse
    {
        private const string AuthenticationTokenHtmlElementId = "SSO_SAML2_TOKEN";

        private bool IsFederated { get; set; }
        private SsoResponseState State { get; set; }
        public SsoResponseServiceType ServiceType { get; private set; }
        public string AuthenticationToken { get; private set; }
        public string AuthorizationCode { get; private set; }

        public SsoResponse(SsoResponseState state, SsoResponseServiceType serviceType, bool isFederated, string authenticationToken, string authorizationCode)
        {
            State = state;
            ServiceType = serviceType;
            IsFederated = isFederated;
            AuthenticationToken = authenticationToken;
            AuthorizationCode = authorizationCode;
        }

        /// <summary>
        /// The meta tag is read and classified first, then the token is fetched and decoded. The
        /// authorization code is derived only from a token that passed XML validation, so
        /// GetAuthorizationCode never sees malformed XML.
        /// </summary>
        public static async Task<SsoResponse> ParseHtmlAsync(WebView2 webView)
        {
            // This also throws when the control exists but its CoreWebView2 has not been
            // initialized yet, because scripts cannot run before initialization.
            if (webView?.CoreWebView2 == null)
            {
                throw new ArgumentNullException(nameof(webView), "WebView2 is not initialized.");
            }

            string metaContent = await GetMetaContentAsync(webView);

            var state = GetState(metaContent);
            var serviceType = GetServiceType(metaContent);
            var isFederated = IsFederatedPage(metaContent);


            var base64Token = await GetAuthenticationTokenAsync(webView);
            var authenticationToken = ConvertAuthenticationToken(base64Token);
            var authorizationCode = GetAuthorizationCodeIfValid(authenticationToken);

            return new SsoResponse(state, serviceType, isFederated, authenticationToken, authorizationCode);
        }

        private static async Task<string> GetMetaContentAsync(WebView2 webView)
        {
            var metaTagContent = await webView.ExecuteScriptAsync(
                "document.querySelector('meta[name=\"Application-State\"]').getAttribute('content');");

            // ExecuteScriptAsync returns JSON, so a string result arrives quoted and escaped, and a
            // missing tag gives JSON null; decoding gives the content, or null.
            return JsonConvert.DeserializeObject<string>(metaTagContent);
        }

        private static async Task<string> GetAuthenticationTokenAsync(WebView2 webView)
        {
            var authenticationTokenBase64 =
                await webView.ExecuteScriptAsync($"document.body.getAttribute('{AuthenticationTokenHtmlElementId}');");


            // The script result is JSON, so a string arrives wrapped in quotes, which are trimmed
            // here. A missing attribute comes back as the bare text null, which
            // ConvertAuthenticationToken treats as no token.
            return authenticationTokenBase64.Trim('\"');
        }

        /// <summary>
        /// With no valid token, the result is string.Empty. With a token that lacks the attribute,
        /// GetAuthorizationCode returns null, so callers can see either value for "no code".
        /// </summary>
        private static string GetAuthorizationCodeIfValid(string authenticationToken)
        {
            if (string.IsNullOrEmpty(authenticationToken))
            {
                return string.Empty;
            }

            return GetAuthorizationCode(authenticationToken);
        }

        /// <summary>
        /// Examples: "null" or empty gives null; text that is not Base64 gives null; Base64 of
        /// non-XML bytes gives null. Only Base64 of well-formed XML returns the decoded string.
        /// </summary>
        private static string ConvertAuthenticationToken(string base64)
        {
            if (string.IsNullOrEmpty(base64) || base64.Equals("null"))
                return null;

            // Encoding.UTF8.GetString replaces invalid bytes instead of throwing. Only a Base64
            // format error fails the decode, so IsValidXml is the check that rejects garbage
            // content.
            if (TryParseToXmlString(base64, out string authenticationToken) && IsValidXml(authenticationToken))
                return authenticationToken;

            return null;
        }

        private static string GetAuthorizationCode(string authenticationToken)
        {
            var doc = new XmlDocument();
            doc.LoadXml(authenticationToken);

            XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
            nsManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");

            // The path is absolute from the samlp:Response root and takes the first match. The
            // prefixes must be bound in nsManager; a document with a different root or namespace
            // yields null.
            var authorizationCodeNode = doc.SelectSingleNode(
                "/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='AuthorizationCode']/saml:AttributeValue",
                nsManager);

            if (authorizationCodeNode == null)
            {
                return null;
            }

            return authorizationCodeNode.InnerText;
        }

        /// <summary>
        /// The regexes are case-insensitive, allow spaces around "=" and optional quotes, and are
        /// checked in the order IDP, LS, SP, returning the first match. For example, content
        /// containing service="ls" gives Ls. Empty or null content, or no match, gives None.
        /// </summary>
        private static SsoResponseServiceType GetServiceType(string metaContent)
        {
            if (!string.IsNullOrEmpty(metaContent))
            {
                Regex idpRegex = new Regex(@"service\s*=\s*""?IDP""?", RegexOptions.IgnoreCase);
                Regex lsRegex = new Regex(@"service\s*=\s*""?LS""?", RegexOptions.IgnoreCase);
                Regex spRegex = new Regex(@"service\s*=\s*""?SP""?", RegexOptions.IgnoreCase);

                if (idpRegex.IsMatch(metaContent))
                {
                    return SsoResponseServiceType.Idp;
                }

                if (lsRegex.IsMatch(metaContent))
                {
                    return SsoResponseServiceType.Ls;
                }

                if (spRegex.IsMatch(metaContent))
                {
                    return SsoResponseServiceType.Sp;
                }
            }

            return SsoResponseServiceType.None;
        }

        /// <summary>
        /// Checked in the order Ok, Error, Token. Non-empty content with no state match is treated
        /// as Ok, and only null or empty content gives None. For example, state = "error" gives
        /// Error.
        /// </summary>
        private static SsoResponseState GetState(string metaContent)
        {
            if (!string.IsNullOrEmpty(metaContent))
            {
                var okRegex = new Regex(@"state\s*=\s*""?Ok""?", RegexOptions.IgnoreCase);
                var errorRegex = new Regex(@"state\s*=\s*""?Error""?", RegexOptions.IgnoreCase);
                var tokenRegex = new Regex(@"state\s*=\s*""?Token""?", RegexOptions.IgnoreCase);

                if (okRegex.IsMatch(metaContent)) return SsoResponseState.Ok;

                if (errorRegex.IsMatch(metaContent)) return SsoResponseState.Error;

                if (tokenRegex.IsMatch(metaContent)) return SsoResponseState.Token;

                return SsoResponseState.Ok;
            }

            return SsoResponseState.None;
        }

        /// <summary>
        /// True only when the content matches federated=True, case-insensitively and with optional
        /// quotes. Missing content gives false.
        /// </summary>
        private static bool IsFederatedPage(string metaContent)
        {
            var isFederated = false;

            if (!string.IsNullOrEmpty(metaContent))
            {
                var federatedRegex = new Regex(@"federated\s*=\s*""?True""?", RegexOptions.IgnoreCase);
                isFederated = federatedRegex.IsMatch(metaContent);
            }

            return isFederated;
        }

        /// <summary>
        /// Only XmlException counts as invalid. Loading the document here is separate from the load
        /// in GetAuthorizationCode, so the token is parsed twice.
        /// </summary>
        private static bool IsValidXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(xml);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// The out value stays null whenever the method returns false, so callers can rely on it
        /// only after a true result.
        /// </summary>
        private static bool TryParseToXmlString(string base64, out string xmlString)
        {
            xmlString = null;
            try
            {
                var aux64 = Convert.FromBase64String(base64);
                xmlString = Encoding.UTF8.GetString(aux64);

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
