/*
 * Opens, reads and closes net-position subscriptions through the inherited ServiceBase HTTP calls.
 * Each method builds its URI relative to the context's BaseUri and reads the access token and
 * cookie container from the context at call time, so a token or cookie update made between calls
 * is used by the next request. Creating a subscription posts the context's ContextId with a
 * caller-chosen referenceId, and removing one deletes by that same pair, so both calls must use
 * one context and the same referenceId. GetNetPositions is a blocking one-shot query.
 */
namespace OpenApiClientLib.ServiceProxy
{
    using OpenApiClientLib.Application;
    using OpenApiClientLib.Contract;
    using OpenApiClientLib.Models;
    using OpenApiClientLib.Utilities;
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// Calls ServiceBase's methods directly, each with the context's access token and cookie
    /// container.
    /// </summary>
    public class NetPositionService : ServiceBase
    {
        private readonly ILogger _logger;
        private readonly ClientContext _clientContext;
        public NetPositionService(ILogger logger, ClientContext clientContext, IHttpHelper httpHelper) : base(httpHelper)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (clientContext == null)
            {
                throw new ArgumentNullException("clientContext");
            }

            _logger = logger;
            _clientContext = clientContext;
        }
        /// <summary>
        /// omniBusFilter must not be null. An empty ClientKey falls back to the context's key, and
        /// empty account-group and account keys are sent as null.
        /// </summary>
        public async Task<HttpResponseMessage> CreateNetPositionSubscription(string referenceId, OmniBusFilter omniBusFilter)
        {
            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;
            // The path has no leading '/', so System.Uri resolves it under BaseUri's path, and
            // that path is kept only when BaseUri ends with '/'.
            var uri = new Uri(baseUri, "port/v1/netpositions/subscriptions");
            var body = new
            {
                Arguments = new
                {
                    ClientKey = string.IsNullOrEmpty(omniBusFilter.ClientKey) ? _clientContext.ClientKey : omniBusFilter.ClientKey,
                    AccountGroupKey = string.IsNullOrEmpty(omniBusFilter.AccountGroupKey) ? null : omniBusFilter.AccountGroupKey,
                    AccountKey = string.IsNullOrEmpty(omniBusFilter.AccountKey) ? null : omniBusFilter.AccountKey,
                    FieldGroups = new[] { "NetPositionBase", "NetPositionView", "DisplayAndFormat" },
                    Status = "All"
                },
                ContextId = _clientContext.ContextId,
                ReferenceId = referenceId,
                RefreshRate = 1000
            };

            // Logs only the cookie count, never the cookie contents.
            _logger.Log(LogLevel.Info, "Creating NetPosition subscription. CookieContainer: " + (_clientContext.CookieContainer == null ? "null" : _clientContext.CookieContainer.Count.ToString()));

            // Only TaskCanceledException, raised on cancellation or timeout, is caught and logged;
            // any other exception reaches the caller unlogged.
            try
            {
                // The status code is not checked here, so the Debug message below is written even
                // for a failure reply, and callers must test IsSuccessStatusCode.
                var response = await this.PostAsync(uri, accessToken, body, _clientContext.CookieContainer);
                _logger.Log(LogLevel.Debug, "NetPosition subscription created.");
                return response;
            }
            catch (TaskCanceledException ex)
            {
                _logger.Log(LogLevel.Error, "NetPosition Task Cancelled or Timeout due to no exception from Server.");
                throw ex;
            }
        }

        public HttpResponseMessage GetNetPositions(string clientKey, string accountGroupKey, string accountKey)
        {
            // FieldGroups is fixed. Account-group and account keys are appended only when
            // non-empty.
            var parameterString = $"port/v1/netpositions?ClientKey={WebUtility.UrlEncode(string.IsNullOrEmpty(clientKey) ? _clientContext.ClientKey : clientKey)}&FieldGroups={("NetPositionBase, NetPositionView, DisplayAndFormat")}";
            // Example: an empty clientKey, an empty accountGroupKey and accountKey "A1" give
            // "port/v1/netpositions?ClientKey=<encoded context key>&FieldGroups=NetPositionBase,
            // NetPositionView, DisplayAndFormat&AccountKey=A1". The keys are URL-encoded, but the
            // FieldGroups text, spaces included, is inserted as written.
            if (!string.IsNullOrEmpty(accountGroupKey))
            {
                parameterString += $"&AccountGroupKey={WebUtility.UrlEncode(accountGroupKey)}";
            }

            if (!string.IsNullOrEmpty(accountKey))
            {
                parameterString += $"&AccountKey={WebUtility.UrlEncode(accountKey)}";
            }

            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;
            var uri = new Uri(baseUri, parameterString);
            _logger.Log(LogLevel.Debug, "Fetching NetPositions.");

            // As in CreateNetPositionSubscription, only cancellation and timeout are logged; other
            // exceptions reach the caller unlogged.
            try
            {
                // Blocks the calling thread until the reply arrives.
                var response = this.GetAsync(uri, accessToken, _clientContext.CookieContainer).GetAwaiter().GetResult();
                // As with the create call, this message is logged whatever status the reply
                // carries.
                _logger.Log(LogLevel.Debug, "NetPosition fetched successfully.");
                return response;
            }
            catch (TaskCanceledException ex)
            {
                _logger.Log(LogLevel.Error, "GetNetPositions Task Cancelled or Timeout due to no exception from Server.");
                throw ex;
            }
        }

        public async Task<HttpResponseMessage> RemoveNetPositionSubscription(string refId)
        {
            var baseUri = _clientContext.BaseUri;
            var accessToken = _clientContext.AccessToken;
            // Uses the context's ContextId, the same one CreateNetPositionSubscription sends, so
            // refId must come from a subscription opened under the same context. Exceptions are
            // not caught here.
            var uri = new Uri(baseUri, $"port/v1/netpositions/subscriptions/{_clientContext.ContextId}/{refId}");
            _logger.Log(LogLevel.Trace, string.Format("Deleting netposition subscription "));
            // The reply comes back without a status check or log line for the outcome, unlike the
            // create and fetch calls.
            return await this.DeleteAsync(uri, accessToken, _clientContext.CookieContainer);
        }
    }
}
