// The host's `login` command: the browser's part of signing in, which the add-in's login window
// (WPF and WebView2, which do not run here) does in Excel: see README.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Infrastructure;
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Models.OAuth2.SSO.WPF.Models;
using OpenApiSecurityLib.Services;
using Settings;
using ZenreVex;
using ZenreVex.Application;

namespace ExcelHost
{
    public static class Login
    {
        /// <summary>
        /// Posts the add-in's SAML request to the sign-in page, signs in there, reads the
        /// authorization code from the page it answers with, and hands the code to the add-in's
        /// own exchange and token storage, as SsoService does after its page.
        /// </summary>
        public static void SignIn(string user, string password)
        {
            var config = DIEngine.Container.Resolve<IConfigSetting>();
            var signInUrl = HttpHelper.AddToUrlPath(HttpHelper.AddToUrlPath(config.SsoIdentityProviderUrl, "authnrequest"), "en");
            var samlRequest = new SamlAuthenticationRequest
            {
                Destination = signInUrl,
                AssertionConsumerServiceUrl = config.HostUrl,
                Issuer = { Name = config.HostUrl }
            }.ToStringXml();

            using (var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
            {
                var page = Post(browser, signInUrl, new Dictionary<string, string> { ["SAMLRequest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(samlRequest)) });
                var form = new Dictionary<string, string>();
                foreach (Match input in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\""))
                    form[input.Groups[1].Value] = WebUtility.HtmlDecode(input.Groups[2].Value);
                form["UserName"] = user;
                form["Password"] = password;
                var action = Regex.Match(page, "<form[^>]* action=\"([^\"]+)\"").Groups[1].Value;
                page = Post(browser, new Uri(new Uri(signInUrl), action).ToString(), form);

                var state = Regex.Match(page, "<meta name=\"Application-State\" content=\"([^\"]*)\"").Groups[1].Value;
                var token = Regex.Match(page, "SSO_SAML2_TOKEN=\"([^\"]*)\"").Groups[1].Value;
                if (!state.Contains("service=IDP") || token.Length == 0)
                {
                    Console.WriteLine("login: signing in failed: " + Regex.Match(page, "<p[^>]*>([^<]*)</p>").Groups[1].Value);
                    return;
                }
                Exchange(AuthorizationCode(Encoding.UTF8.GetString(Convert.FromBase64String(token))), config);
            }
        }

        private static string Post(HttpClient browser, string url, Dictionary<string, string> fields)
        {
            return browser.PostAsync(url, new FormUrlEncodedContent(fields)).Result.Content.ReadAsStringAsync().Result;
        }

        private static string AuthorizationCode(string samlResponse)
        {
            var document = new XmlDocument();
            document.LoadXml(samlResponse);
            var names = new XmlNamespaceManager(document.NameTable);
            names.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
            names.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            return document.SelectSingleNode("/samlp:Response/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='AuthorizationCode']/saml:AttributeValue", names)?.InnerText;
        }

        /// <summary>
        /// The code for a token through the add-in's OpenApiService, stored as SsoService stores it.
        /// </summary>
        private static void Exchange(string authorizationCode, IConfigSetting config)
        {
            var result = OpenApiService.ProcessAuthorizationCodeRequest(config.AuthorizationServerUrl, AppSettings.ApplicationKey, AppSettings.ApplicationSecret,
                authorizationCode, DIEngine.Container.Resolve<ILogger>(), DIEngine.Container.Resolve<IRestClient>()).Result;
            var stored = DIEngine.Container.Resolve<ITokenStorageService>().SetToken(new OpenApiOAuth2Token
            {
                AccessToken = result.AccessToken,
                ExpireDate = DateTime.UtcNow.AddSeconds(result.ExpiresIn),
                ExpiresIn = result.ExpiresIn,
                Type = result.TokenType,
                RefreshToken = result.RefreshToken,
                RefreshTokenExpiresIn = result.RefreshTokenExpiresIn,
                RefreshTokenExpireDate = DateTime.UtcNow.AddSeconds(result.RefreshTokenExpiresIn)
            });
            Console.WriteLine(stored ? "login: token stored" : "login: the token was refused");
        }
    }
}
