// The host's `login` command: the browser's part of signing in, which the add-in's login window
// (WPF and WebView2, which do not run here) does in Excel, handed to the add-in's SsoService as
// its page handler hands it: see README.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiSecurityLib.Infrastructure;
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Models.OAuth2.SSO.WPF.Models;
using OpenApiSecurityLib.Services;
using ZenreVex;
using ZenreVex.Application;

namespace ExcelHost
{
    public static class Login
    {
        /// <summary>
        /// Signs in on the sign-in page and hands what the Idp page holds to the add-in's SsoService.
        /// </summary>
        public static void SignIn(string user, string password)
        {
            var page = IdpPage(user, password);
            if (page != null) HandOver(page);
        }

        /// <summary>
        /// Posts the add-in's SAML request to the sign-in page, signs in there and reads the SAML
        /// token and authorization code from the Idp page it answers with; null when signing in failed.
        /// </summary>
        public static AuthenticationTokenCompletedEventArgs IdpPage(string user, string password)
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
                    return null;
                }
                var samlToken = Encoding.UTF8.GetString(Convert.FromBase64String(token));
                return new AuthenticationTokenCompletedEventArgs(samlToken, AuthorizationCode(samlToken), null);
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
        /// Hands the Idp page's token and code to the add-in's own SsoService as its page handler
        /// does, with OnAuthenticationTokenReceived attached as LogIn attaches it (both are
        /// non-public or behind WebView2, so reached by reflection, in the host only). SsoService
        /// exchanges the code, stores the token, starts its refresh timer and raises LoginSuccess;
        /// the command waits, letting open windows work, until the token is stored and the session
        /// that it starts has read the accounts, as a user would before going on.
        /// </summary>
        private static void HandOver(AuthenticationTokenCompletedEventArgs args)
        {
            var sso = DIEngine.Container.Resolve<ISsoService>();
            var storage = DIEngine.Container.Resolve<ITokenStorageService>();
            const BindingFlags nonPublic = BindingFlags.NonPublic | BindingFlags.Instance;
            var completed = sso.GetType().GetEvent("AuthenticationTokenCompleted", nonPublic);
            var received = Delegate.CreateDelegate(completed.EventHandlerType, sso, sso.GetType().GetMethod("OnAuthenticationTokenReceived", nonPublic));
            completed.GetRemoveMethod(true).Invoke(sso, new object[] { received });
            completed.GetAddMethod(true).Invoke(sso, new object[] { received });

            var stored = new ManualResetEvent(false);
            EventHandler onStored = (sender, e) => stored.Set();
            storage.OnTokenAcquired += onStored;
            try
            {
                // What OnAuthenticationTokenCompleted does when no page request is left to dispose:
                // it raises the event. Under Mono that method does not load (it names the WebView2
                // request type).
                ((EventHandler<AuthenticationTokenCompletedEventArgs>)sso.GetType().GetField("AuthenticationTokenCompleted", nonPublic).GetValue(sso))(sso, args);
                var session = DIEngine.Container.Resolve<ApiClient>().PortfolioService;
                for (var end = DateTime.UtcNow.AddSeconds(10); !(stored.WaitOne(50) && session.WaitForLogin(0)) && DateTime.UtcNow < end;) Program.Forms.Pump();
            }
            finally
            {
                storage.OnTokenAcquired -= onStored;
            }
            Console.WriteLine(stored.WaitOne(0) ? "login: token stored" : "login: the token was refused");
        }
    }
}
