/*
 * Runs SAML single sign-on inside a WPF WebView2 and turns its result into a stored,
 * self-refreshing OAuth2 token. LogIn posts a Base64 SAML authentication request through an
 * injected auto-submitting form. An AuthenticationTokenRequest then inspects each page the WebView
 * finishes loading until an identity provider page yields an authentication token. That raises the
 * private AuthenticationTokenCompleted event, whose handler exchanges the authorization code,
 * stores the token and starts a timer that keeps refreshing it. LogOut posts a SAML logout request
 * the same way, deletes the stored token and stops the timer; callers learn outcomes only through
 * the LoginSuccess, LoginError and LogoutSuccess events.
 */
using System;
using System.Configuration;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Extensions;
using OpenApiSecurityLib.Infrastructure;
using OpenApiSecurityLib.Models;
using OpenApiSecurityLib.Models.OAuth2.SSO.WPF.Models;
using System.Timers;
using Application = System.Windows.Forms.Application;

namespace OpenApiSecurityLib.Services
{
    public class SsoService : ISsoService,IDisposable
    {
        private readonly ILogger _logger;
        private readonly ITokenStorageService _tokenStorageService;
        private readonly IRestClient _restClient;
        /// <summary>
        /// Last token from a login exchange; refreshes update only the token storage, not this
        /// field.
        /// </summary>
        private OpenApiOAuth2Token _token;
        private readonly ISecurityConfig _config;
        /// <summary>
        /// Owned repeating timer; it is replaced on every successful login and disposed by LogOut
        /// and by Dispose.
        /// </summary>
        private System.Timers.Timer _refreshTimer;
        /// <summary>
        /// The request currently listening to WebView navigations, kept so a new LogIn can detach
        /// the previous one.
        /// </summary>
        private IDisposable _authenticationTokenRequest;


        /// <summary>
        /// Private event whose only subscriber is OnAuthenticationTokenReceived, attached in LogIn
        /// and detached in LogOut.
        /// </summary>
        private event EventHandler<AuthenticationTokenCompletedEventArgs> AuthenticationTokenCompleted;

        public SsoService(ISecurityConfig config, ILogger logger, ITokenStorageService tokenStorageService, IRestClient restClient)
        {
            _config = config??throw  new ArgumentNullException(nameof(config)); 
            _logger= logger ?? throw new ArgumentNullException(nameof(logger));
            _tokenStorageService = tokenStorageService ?? throw new ArgumentNullException(nameof(tokenStorageService));
            _restClient = restClient ?? throw new ArgumentNullException(nameof(restClient));
        }



        /// <summary>
        /// Empty when BaseUrl is unset; otherwise BaseUrl extended with "authnrequest" and then
        /// "en". It is used both as the form target and as the SAML Destination.
        /// </summary>
        private string AuthenticationServiceUrl
        {
            get
            {
                if (String.IsNullOrEmpty(_config.BaseUrl))
                {
                    return string.Empty;
                }
                return HttpHelper.AddToUrlPath(HttpHelper.AddToUrlPath(_config.BaseUrl, "authnrequest"),"en");
            }
        }

        /// <summary>
        /// Returns LogOutUrl only when BaseUrl is set, so an empty BaseUrl gives an empty logout
        /// target even if LogOutUrl is configured.
        /// </summary>
        private string LogOutServiceUrl
        {
            get
            {
                if (String.IsNullOrEmpty(_config.BaseUrl))
                {
                    return string.Empty;
                }
                return _config.LogOutUrl;
            }
        }

        /// <summary>
        /// HostUrl serves as both the assertion consumer URL and the Issuer name in SAML requests;
        /// empty when unset.
        /// </summary>
        private string AssertionConsumerServiceUrl
        {
            get
            {
                if (String.IsNullOrEmpty(_config.HostUrl))
                {
                    return string.Empty;
                }
                return _config.HostUrl;
            }
        }

        public event EventHandler LoginSuccess;
        public event EventHandler LoginError;
        public event EventHandler LogoutSuccess;

        /// <summary>
        /// Failures while starting the request are only logged, not rethrown; success or failure is
        /// reported later through LoginSuccess or LoginError.
        /// </summary>
        public void LogIn(WebView2 webView)
        {
            try
            {
                _logger.Log(LogLevel.Verbose, "Initiating access token process");
                // Removing first keeps exactly one subscription when LogIn is called repeatedly,
                // so each completion triggers a single code exchange.
                AuthenticationTokenCompleted -= OnAuthenticationTokenReceived;
                AuthenticationTokenCompleted += OnAuthenticationTokenReceived;
                RequestAuthenticationToken(webView, _logger);                
            }
            catch (System.Exception ex)
            {
                _logger.Log(LogLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Detaching the completion handler means a later token from a lingering page is not
        /// exchanged, and disposing the timer stops refreshes.
        /// </summary>
        public void LogOut(WebView2 webView, string userId)
        {
            RequestLogOut(webView, userId);
            AuthenticationTokenCompleted -= OnAuthenticationTokenReceived;
            _refreshTimer?.Dispose();
        }

        private void RequestAuthenticationToken(WebView2 webView, ILogger logger)
        {
            logger.Log(LogLevel.Verbose, "Initiating authentication on " + AuthenticationServiceUrl);
            // The request subscribes to the WebView's NavigationCompleted. It keeps receiving
            // every navigation until it is disposed when a token arrives or LogIn starts another.
            _authenticationTokenRequest?.Dispose();
            // Stored before the form is posted, so the next LogIn can dispose it.
            var request = new AuthenticationTokenRequest(this, webView, logger);
            _authenticationTokenRequest = request;
            string samlRequestXml = CreateAuthenticationPostData();
            request.RequestAsync(AuthenticationServiceUrl, samlRequestXml);
        
        }

        /// <summary>
        /// Builds an HTML page whose script creates and submits a POST form with a hidden
        /// SAMLRequest field; the URL and Base64 request are spliced into single-quoted JavaScript
        /// strings.
        /// </summary>
        private void RequestLogOut(WebView2 webView, string userId)
        {
            string samlRequestXml = CreateLogOutPostData(userId);
            webView.NavigationCompleted += OnLogoutSuccess;
            string script = @"
                var form = document.createElement('form');
                form.method = 'POST';
                form.action = '" + LogOutServiceUrl + @"';
                var input = document.createElement('input');
                input.type = 'hidden';
                input.name = 'SAMLRequest';
                input.value = '" + samlRequestXml + @"';
                form.appendChild(input);
                document.body.appendChild(form);
                form.submit();";

            // NavigateToString returns without waiting for the post, so the token deletion and
            // LogoutSuccess below happen immediately, and OnLogoutSuccess is detached again before
            // this method returns.
            webView.CoreWebView2.NavigateToString("<html><body><script>" + script + "</script></body></html>");
            _tokenStorageService.DeleteToken();
            LogoutSuccess?.Invoke(this, new EventArgs());
            webView.NavigationCompleted -= OnLogoutSuccess;
            // Pumps pending Windows messages before returning to the caller.
            Application.DoEvents();
        }

        sealed class AuthenticationTokenRequest : SsoInternalRequest
        {
            internal AuthenticationTokenRequest(SsoService owner, WebView2 webView, ILogger logger) : base(owner, webView, logger)
            {
            }

            /// <summary>
            /// Called for every completed navigation while this request is attached. Login pages
            /// (Ls) are only logged and left for the user. An identity provider page (Idp) with a
            /// token completes the login; one without a token raises LoginError but keeps
            /// listening. As async void, its catch is the only place its failures are seen.
            /// </summary>
            protected override async void OnLoadCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                try
                {
                    Logger.Log(LogLevel.Verbose, "Document completely loaded ");
                    base.OnLoadCompleted(sender, e);
                    var webView = sender as WebView2;

                    if (webView == null||webView.CoreWebView2==null)
                    {
                        Logger.Log(LogLevel.Verbose, "WebView or CoreWebView2 object is Null ");
                        return;
                    }
                    await  webView.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML");
                    // SsoResponse reads the loaded page through the WebView to classify it and to
                    // pull out the token and code.
                    var response = await SsoResponse.ParseHtmlAsync(webView);
                    Logger.Log(LogLevel.Verbose,string.Format("Sso Response Details: ServiceType: {0} ",response.ServiceType));
                    if (response.ServiceType == SsoResponseServiceType.Ls)
                    {
                        Logger.Log(LogLevel.Debug, "Displaying login dialog");
                    }
                    if (response.ServiceType == SsoResponseServiceType.Idp)
                    {
                        Logger.Log(LogLevel.Debug, "Contacting Identity Provider");

                        if (!String.IsNullOrEmpty(response.AuthenticationToken))
                        {
                            Logger.Log(LogLevel.Debug, "Received authentication token (SSO SAML)");
                            // Passes this request as sender so OnAuthenticationTokenCompleted can
                            // dispose it and stop further navigation handling.
                            Owner.OnAuthenticationTokenCompleted(this, new AuthenticationTokenCompletedEventArgs(response.AuthenticationToken,response.AuthorizationCode, null));                            
                            return;
                        }

                        Owner.LoginError?.Invoke(this, new EventArgs());
                    }
                }
                catch (Exception exception)
                {
                    Logger.Log(LogLevel.Error, "Exception occurred while login process", exception);
                }
            }

        }


        /// <summary>
        /// Disposes the finished request first, detaching its navigation handler, then raises
        /// AuthenticationTokenCompleted through the SafeInvoke extension.
        /// </summary>
        protected virtual void OnAuthenticationTokenCompleted(object sender, AuthenticationTokenCompletedEventArgs e)
        {
            (sender as SsoInternalRequest)?.Dispose();
            AuthenticationTokenCompleted.SafeInvoke(this, e);
        }

        /// <summary>
        /// Attached only while RequestLogOut runs, so it clears the token only if a navigation
        /// completes in that window.
        /// </summary>
        private void OnLogoutSuccess(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _tokenStorageService.DeleteToken();
        }

        /// <summary>
        /// Also async void, so exchange failures are logged and raise LoginError. LoginSuccess is
        /// raised only after the token has been stored.
        /// </summary>
        private async void OnAuthenticationTokenReceived(object sender, AuthenticationTokenCompletedEventArgs args)
        {
            try
            {                
                var authorizationCode = args.AuthorizationCode;

                // A missing code is logged and raises LoginError.
                if (string.IsNullOrWhiteSpace(authorizationCode))
                {
                    _logger.Log(LogLevel.Error, "No authorization code in authentication token");
                    LoginError?.Invoke(this, new EventArgs());
                    return;
                }

                _logger.Log(LogLevel.Debug, "Extracted authorization code");

                // This await has no ConfigureAwait(false), so storing the token and raising
                // LoginSuccess resume on the context the handler was raised on.
                var tokenResult = await ExchangeAuthorizationCodeForToken(authorizationCode);

                _logger.Log(LogLevel.Debug, "Received token response from Open API Authorization Server.");

                StoreTokenResponse(tokenResult);
                LoginSuccess?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, "Could not exchange authorization code for access token: " + ex);
                LoginError?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Serializes a SAML authentication request addressed to AuthenticationServiceUrl, with
        /// HostUrl as assertion consumer and issuer, then UTF-8 encodes and Base64s it for the
        /// SAMLRequest form field.
        /// </summary>
        private string CreateAuthenticationPostData()
        {
            string samlRequestXml = new SamlAuthenticationRequest
            {
                Destination = AuthenticationServiceUrl,
                AssertionConsumerServiceUrl = AssertionConsumerServiceUrl,
                Issuer = { Name = AssertionConsumerServiceUrl }
            }.ToStringXml();

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(samlRequestXml));
        }

        /// <summary>
        /// Same encoding as the login request, for a logout request about userId addressed to
        /// LogOutServiceUrl.
        /// </summary>
        private string CreateLogOutPostData(string userId)
        {
            string samlRequestXml = new SamlLogOutRequest(userId) 
            {
                Destination = LogOutServiceUrl,
                Issuer = { Name = AssertionConsumerServiceUrl }
            }.ToStringXml();

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(samlRequestXml));
        }

        private async Task<OpenApiOAuth2TokenResponse> ExchangeAuthorizationCodeForToken(string authorizationCode)
        {
            _logger.Log(LogLevel.Debug, "Calling Authorization Server to exchange authorization code for token.");

            return await OpenApiService.ProcessAuthorizationCodeRequest(_config.AuthServerUrl, _config.AppKey, _config.AppSecret, authorizationCode, _logger, _restClient).ConfigureAwait(false);
        }

        /// <summary>
        /// Expiry dates are absolute UTC times counted from now: ExpiresIn 1200 gives an ExpireDate
        /// 20 minutes ahead. The refresh timer is then set to the refresh token lifetime in
        /// milliseconds, e.g. RefreshTokenExpiresIn 3600 gives 3,600,000 ms.
        /// </summary>
        private void StoreTokenResponse(OpenApiOAuth2TokenResponse result)
        {
            _token = new OpenApiOAuth2Token
            {
                AccessToken = result.AccessToken,
                ExpireDate = DateTime.UtcNow.AddSeconds(result.ExpiresIn),
                ExpiresIn = result.ExpiresIn,
                Type = result.TokenType,
                RefreshToken = result.RefreshToken,
                RefreshTokenExpiresIn = result.RefreshTokenExpiresIn,
                RefreshTokenExpireDate = DateTime.UtcNow.AddSeconds(result.RefreshTokenExpiresIn)
            };
            // Storage keeps the token only if its ExpireDate has not passed, and raises
            // OnTokenAcquired when it does keep it.
            _tokenStorageService.SetToken(_token);
            SetRefreshTimer(_token.RefreshTokenExpiresIn * 1000);
            _logger.Log(LogLevel.Debug, "Stored token data");
        }

        /// <summary>
        /// A tokenRefreshInterval app setting, in milliseconds, overrides the computed interval:
        /// "60000" refreshes every minute. If the setting exists but is not an integer, TryParse
        /// sets the interval to 0.
        /// </summary>
        private void SetRefreshTimer(int tokenRefreshInterval)
        {
            if(ConfigurationManager.AppSettings["tokenRefreshInterval"]!=null)
                Int32.TryParse(ConfigurationManager.AppSettings["tokenRefreshInterval"], out tokenRefreshInterval);
            // AutoReset defaults to true, so the timer fires repeatedly at this interval until
            // disposed: by the next login or by logout.
            _refreshTimer?.Dispose();
            _refreshTimer = new System.Timers.Timer()
            {
                Interval = tokenRefreshInterval,
                Enabled = true
            };
            _refreshTimer.Elapsed += timer_Elapsed;
            _refreshTimer.Start();
        }


        /// <summary>
        /// Runs on a thread-pool thread. It reads the stored token rather than _token; logout
        /// stops the timer.
        /// </summary>
        private async void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Log(LogLevel.Debug, "Initiating refresh token process");
            try
            {
                // Reads the refresh token from storage, so each refresh builds on the result of
                // the previous one.
                var token = _tokenStorageService.OAuth2Token;
                if(token==null)
                {
                    _logger.Log(LogLevel.Error,String.Format("OAuthToken recevied is null.Please check environment."));
                    return;
                }
                var tokenResult = await OpenApiService.ProcessRefreshTokenRequest(_config.AuthServerUrl, _config.AppKey, _config.AppSecret, token.RefreshToken, _logger, _restClient);
                _logger.Log(LogLevel.Debug, "Received token response from Open API Authorization Server.");

                var tokenrenewed = new OpenApiOAuth2Token
                {
                    AccessToken = tokenResult.AccessToken,
                    ExpireDate = DateTime.UtcNow.AddSeconds(tokenResult.ExpiresIn),
                    ExpiresIn = tokenResult.ExpiresIn,
                    Type = tokenResult.TokenType,
                    RefreshToken = tokenResult.RefreshToken,
                    RefreshTokenExpiresIn = tokenResult.RefreshTokenExpiresIn,
                    RefreshTokenExpireDate = DateTime.UtcNow.AddSeconds(tokenResult.RefreshTokenExpiresIn)
                };
                // Replaces the stored token and raises OnTokenRefresh if the new ExpireDate is
                // still ahead; failures are only logged, and the timer keeps firing.
                _tokenStorageService.RefreshToken(tokenrenewed);
                _logger.Log(LogLevel.Information, "Stored token data");
                _logger.Log(LogLevel.Debug, "Completed refresh token process");
            }
            catch (Exception exception)
            {
                _logger.Log(LogLevel.Error, exception.Message);
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Stops token refreshes; WebView navigation subscriptions are not touched here.
        /// </summary>
        public  void Dispose()
        {

            _refreshTimer?.Dispose();
        }
        #endregion
        /// <summary>
        /// Base for WebView-driven SAML posts: RequestAsync subscribes to NavigationCompleted and
        /// posts the form, subclasses override OnLoadCompleted to inspect each loaded page, and
        /// Dispose unsubscribes.
        /// </summary>
        class SsoInternalRequest : IDisposable
        {
            protected SsoService Owner { get; private set; }
            protected WebView2 WebView { get; private set; }
            protected ILogger Logger { get; private set; }


            protected SsoInternalRequest(SsoService owner, WebView2 webView, ILogger logger)
            {
                if (owner == null)
                {
                    throw new ArgumentNullException("owner");
                }
                if (webView == null)
                {
                    throw new ArgumentNullException("webView");
                }
                if (logger == null)
                {
                    throw new ArgumentNullException("logger");
                }
                Owner = owner;
                WebView = webView;
                Logger = logger;
            }

            /// <summary>
            /// Private forwarder, so the subscription always uses one delegate that Dispose can
            /// remove while subclasses still override the virtual handler.
            /// </summary>
            private void WebViewOnLoadCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                OnLoadCompleted(sender, e);
            }

            protected virtual void OnLoadCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
            }

            public void Dispose()
            {
                // Clearing WebView makes a second Dispose do nothing.
                if (WebView != null)
                {
                    WebView.NavigationCompleted -= WebViewOnLoadCompleted;
                    WebView = null;
                }
            }

            internal void RequestAsync(string requestedUri, string postData)
            {
                // Subscribes before navigating so the load of the injected page and of every page
                // after it is seen.
                WebView.NavigationCompleted += WebViewOnLoadCompleted;

                string script = @"
                    var form = document.createElement('form');
                    form.method = 'POST';
                    form.action = '" + requestedUri + @"';
                    var input = document.createElement('input');
                    input.type = 'hidden';
                    input.name = 'SAMLRequest';
                    input.value = '" + postData + @"';
                    form.appendChild(input);
                    document.body.appendChild(form);
                    form.submit();";

                WebView.CoreWebView2.NavigateToString("<html><body><script>" + script + "</script></body></html>");
            }
        }


    }
}
