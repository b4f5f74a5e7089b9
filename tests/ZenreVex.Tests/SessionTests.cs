/*
 * Some tests script the host with AddInHost.Run and split the transcript on "> sheet", so each
 * sheet dump can be checked on its own. Another starts the add-in in this process and takes one
 * token through a refused call, sign-in, refresh, deletion and container release, with each step
 * relying on the state the previous one left. The last two check library parts alone: the element
 * order of the SAML sign-in request, and how RestClient puts a GET's parameters into the query
 * string.
 */
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Models.OAuth2.SSO.WPF.Models;
using OpenApiSecurityLib.Services;
using Settings;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZenreVex;
using ZenreVex.Application;
using ZenreVex.Application.Config;

namespace ZenreVex.Tests
{
    /// <summary>
    /// Signing in, staying signed in and signing out: the session functions through the host, the
    /// token's life through the add-in's own code in this process.
    /// </summary>
    [Collection("AddIn")]
    public class SessionTests
    {
        [Fact]
        public void TheSessionFunctionsAnswerOnlyAfterSigningIn()
        {
            // A1 is set before sign-in and A2 after a wrong password. Pressing btnRefreshAll after
            // the real sign-in recalculates them, so A1 is expected to change between the two
            // dumps.
            var output = AddInHost.Run("set A1 =OpenAPIGetClientKey()", "press btnLogin", "login alice wrong", "set A2 =OpenAPIGetClientKey()", "sheet",
                "login alice alice-pass", "wait 2", "set A3 =OpenAPIGetClientKey()", "set A4 =OpenAPIGetAccountKey()",
                "set A5 =OpenAPIGetAccountKey(\"9100001-EUR-2\")", "set A6 =OpenAPIGetContextId()", "press btnRefreshAll", "wait 1", "sheet");
            // sheets[0] holds everything before the first dump, sheets[1] the first dump and
            // sheets[2] the second.
            var sheets = output.Split(new[] { "> sheet" }, StringSplitOptions.None);

            Assert.Contains("A1: You are unauthorized.", sheets[1]);
            Assert.Contains("login: signing in failed: Wrong user name or password.", output);
            Assert.Contains("A2: You are unauthorized.", sheets[1]);
            Assert.Contains("login: token stored", output);
            Assert.Contains("ribbon: btnRefreshAll enabled=True", output);
            // After sign-in and refresh, A1 shows the client key even though its formula was not
            // typed again.
            Assert.Contains("A1: ck-alice", sheets[2]);
            Assert.Contains("A3: ck-alice", output);
            Assert.Contains("A4: ak-alice-1", output);
            Assert.Contains("A5: ak-alice-2", output);
            Assert.Matches("A6: excel_[0-9]+", output);
        }

        [Fact]
        public void AnUnauthorizedCallIsReportedARefreshedTokenKeepsTheSessionAndADeletedOneEndsIt()
        {
            AddInHost.StartHere();
            var apiClient = DIEngine.Container.Resolve<ApiClient>();
            var refused = new System.Collections.Generic.List<System.Net.HttpStatusCode>();
            // Before sign-in the call raises OnHttpError with 401. Assert.Single also fails if the
            // error is raised more than once.
            apiClient.OnHttpError += (sender, e) => refused.Add(e.StatusCode);
            apiClient.ExcelHttpService.Get("port/v1/users/me").Wait();
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, Assert.Single(refused));
            AddInHost.SignInHere("alice", "alice-pass", "ck-alice");
            Assert.Equal("ck-alice", UserDefinedFunctions.OpenApiGetClientKey());

            var storage = DIEngine.Container.Resolve<ITokenStorageService>();
            var context = DIEngine.Container.Resolve<ApiClient>().ClientContext;
            var config = DIEngine.Container.Resolve<IConfigSetting>();
            // Asks the authorization server for a new token with the stored refresh token.
            // ExpiresIn is in seconds and is turned into an absolute UTC expiry for storage.
            var refreshed = OpenApiService.ProcessRefreshTokenRequest(config.AuthorizationServerUrl, AppSettings.ApplicationKey, AppSettings.ApplicationSecret,
                storage.OAuth2Token.RefreshToken, DIEngine.Container.Resolve<ILogger>(), DIEngine.Container.Resolve<IRestClient>()).Result;
            Assert.True(storage.RefreshToken(new OpenApiOAuth2Token { AccessToken = refreshed.AccessToken, RefreshToken = refreshed.RefreshToken, ExpireDate = DateTime.UtcNow.AddSeconds(refreshed.ExpiresIn) }));
            // The client context now carries the new access token, so a refresh in storage reaches
            // ApiClient, and the call below still answers.
            Assert.Equal(refreshed.AccessToken, context.AccessToken);
            Assert.Equal("ak-alice-1", UserDefinedFunctions.OpenApiGetAccountKey(null));

            storage.DeleteToken();
            // Polls because the function may still answer with the old session just after
            // deletion.
            Assert.Equal("You are unauthorized.", Eventually(UserDefinedFunctions.OpenApiGetClientKey, "You are unauthorized."));
            Assert.Null(context.AccessToken);
            // The rest of the ribbon's log-out, in its order, after the login window's sign-out.
            ZenreVex.Application.Accounts.AccountsHandler.CleanAccountsLists();
            // After Release the container is null. OpenAPIRefreshFormula still returns true and
            // queues work, which RunPendingWork runs before the session function is read again.
            DIEngine.Release();
            Assert.Null(DIEngine.Container);
            Assert.True(UserDefinedFunctions.OpenAPIRefreshFormula());
            ExcelDna.Integration.StandInHost.RunPendingWork();
            Assert.Equal("You are unauthorized.", UserDefinedFunctions.OpenApiGetClientKey());
        }

        [Fact]
        public void TheSignInRequestNamesItsIssuerFirst()
        {
            var request = new System.Xml.XmlDocument();
            // The nested initializer sets Name on the Issuer instance the request already holds;
            // it does not create a new one.
            request.LoadXml(new SamlAuthenticationRequest { Issuer = { Name = "http://127.0.0.1/host" } }.ToStringXml());
            // The root must have exactly these two children, with Issuer before NameIDPolicy.
            Assert.Equal(new[] { "Issuer", "NameIDPolicy" }, request.DocumentElement.ChildNodes.Cast<System.Xml.XmlNode>().Select(n => n.LocalName));
        }

        [Fact]
        public void AGetSendsItsParametersInTheQuery()
        {
            // Binding to port 0 lets the OS choose a free port. That listener is then stopped so
            // HttpListener can take the port.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/q/";
            port.Stop();
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves exactly one request, echoing its raw query string back as JSON.
            var served = listener.GetContextAsync().ContinueWith(t =>
            {
                var body = System.Text.Encoding.UTF8.GetBytes("{\"Query\":\"" + t.Result.Request.Url.Query + "\"}");
                t.Result.Response.ContentType = "application/json";
                t.Result.Response.OutputStream.Write(body, 0, body.Length);
                t.Result.Response.Close();
            });
            try
            {
                // The anonymous object's property becomes the query parameter ClientKey=ck-alice.
                var answer = new RestClient().GetAsync<Newtonsoft.Json.Linq.JObject>(url, new { ClientKey = "ck-alice" }, null);
                Assert.Equal("?ClientKey=ck-alice", (string)answer.Result["Query"]);
            }
            finally
            {
                // Closing in finally frees the port even when the assert fails.
                listener.Close();
            }
        }

        /// <summary>
        /// Reads up to 101 times, 100 ms apart (about 10 s). It returns the last value even when it
        /// never matched, so the caller's Assert.Equal shows what was actually seen.
        /// </summary>
        private static string Eventually(Func<string> read, string expected)
        {
            string value = read();
            for (int i = 0; i < 100 && value != expected; i++) { Thread.Sleep(100); value = read(); }
            return value;
        }
    }
}
