using OpenApiClientLib.Contract;
using OpenApiClientLib.Models;
using OpenApiClientLib.ServiceProxy;
using OpenApiClientLib.Models.RefData;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OpenApiClientLib.Application
{
    /// <summary>
    /// The services of one session over one client context.
    /// </summary>
    public class ApiClient : IApiClient
    {
        private readonly StreamingClientV2 _streamingClient;

        public ApiClient(ClientContext clientContext, PortfolioService portfolioService, ExcelHttpService excelHttpService, StreamingClientV2 streamingClient)
        {
            ClientContext = clientContext;
            PortfolioService = portfolioService;
            ExcelHttpService = excelHttpService;
            _streamingClient = streamingClient;
        }

        public ClientContext ClientContext { get; }
        public PortfolioService PortfolioService { get; }
        public ExcelHttpService ExcelHttpService { get; }

        /// <summary>
        /// A new token starts the session: the calls carry it, the accounts are read (which lets
        /// IsUserLoggedIn answer) and the streaming connection opens.
        /// </summary>
        public async Task StartSession(string accessToken)
        {
            ClientContext.AccessToken = accessToken;
            await PortfolioService.InitializeAccounts().ConfigureAwait(false);
            await _streamingClient.Start(ClientContext.StreamingCloudConnectUri, ClientContext.StreamingCloudAuthorizeUri, accessToken,
                ClientContext.ContextId, ClientContext.CookieContainer, new CancellationTokenSource()).ConfigureAwait(false);
        }

        /// <summary>
        /// A refreshed token reaches the calls and the streaming connection.
        /// </summary>
        public Task RefreshSession(string accessToken)
        {
            ClientContext.AccessToken = accessToken;
            return _streamingClient.ReauthorizeAsync(accessToken);
        }

        /// <summary>
        /// A deleted token ends the session: no token, not logged in, no streaming.
        /// </summary>
        public Task EndSession()
        {
            ClientContext.AccessToken = null;
            PortfolioService.PortfolioInitWaitHandle.Reset();
            return _streamingClient.StopWebSocket();
        }

        /// <summary>
        /// Reference data: a GET of the uri with the members of queryParams as its query. Null when
        /// the reply has no items; a failed call throws with the server's message.
        /// </summary>
        public async Task<RefDataResponse> GetDataAsync(string uri, JObject queryParams)
        {
            var query = string.Join("&", queryParams.Properties().Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value.ToString())));
            var response = await ExcelHttpService.Get(query.Length == 0 ? uri : uri + (uri.Contains("?") ? "&" : "?") + query).ConfigureAwait(false);
            var reply = JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!response.IsSuccessStatusCode) throw new ApplicationException((reply as JObject)?["Message"]?.ToString() ?? response.ReasonPhrase);
            var items = (reply as JObject)?["Data"] ?? reply;
            var data = items is JArray list ? list.ToList() : new List<JToken> { items };
            return data.Count == 0 ? null : new RefDataResponse { Data = data };
        }

        /// <summary>
        /// Raised when a call of the session's services fails.
        /// </summary>
        public event HttpErrorHandler OnHttpError
        {
            add { PortfolioService.OnHttpError += value; ExcelHttpService.OnHttpError += value; }
            remove { PortfolioService.OnHttpError -= value; ExcelHttpService.OnHttpError -= value; }
        }
    }
}
