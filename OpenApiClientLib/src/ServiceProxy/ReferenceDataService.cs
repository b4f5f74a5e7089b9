/*
 * Wraps reference-data HTTP endpoints. Each method builds a request address under the client
 * context's base URI, sends it through the inherited GetAsync with the context's access token, and
 * returns either the raw response body or a deserialized instrument list. The context is read on
 * every call, so a changed base URI or token takes effect on the next request. Instrument searches
 * record the HTTP status on the returned list, so callers can tell an empty result from a failed
 * request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Models;
using OpenApiClientLib.Utilities;
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace OpenApiClientLib.ServiceProxy
{
    public class ReferenceDataService : ServiceBase
    {
        private readonly ILogger _logger;
        private readonly CookieContainer _cookieContainer;
        private readonly ClientContext _clientContext;

        /// <summary>
        /// Both the logger and the client context are required; the HTTP helper is passed to
        /// ServiceBase without a check here.
        /// </summary>
        public ReferenceDataService(ILogger logger, ClientContext clientContext, IHttpHelper httpHelper) : base(httpHelper)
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
        /// Returns the response body as a string whatever the status code, so an error body reaches
        /// the caller the same way as data; only the trace log differs.
        /// </summary>
        public async Task<object> GetWatchListDetails(int watchListId)
        {
            _logger.Log(LogLevel.Trace, String.Format("Getting watchlist details for watchlistId {0}", watchListId));
            string requestUrl = string.Format(CultureInfo.InvariantCulture, "ref/v1/watchlists/{0}/details", watchListId);
            // The Uri(base, relative) constructor resolves the path like a link, so a base URI
            // without a trailing "/" loses its last segment.
            Uri uri = new Uri(_clientContext.BaseUri, requestUrl);
            var httpResponseMessage = await GetAsync(uri, _clientContext.AccessToken, _cookieContainer);
            if (httpResponseMessage.IsSuccessStatusCode)
            {
                _logger.Log(LogLevel.Trace, String.Format("Received watchlist details for watchlidId {0}", watchListId));
            }
            return await httpResponseMessage.Content.ReadAsStringAsync();
        }
        /// <summary>
        /// Rejects zero or negative UICs and a null asset type before any request is sent; an empty
        /// asset type still passes. As with watchlists, the body is returned without checking the
        /// status.
        /// </summary>
        public async Task<object> GetInstrumentDetails(int uic, string assetType)
        {
            if (uic <= 0)
            {
                throw new ArgumentException("Invalid UIC");
            }

            if (assetType == null)
            {
                throw new ArgumentNullException("assetType");
            }

            string requestUrl = string.Format(CultureInfo.InvariantCulture, "ref/v1/instruments/details/{0}/{1}", uic, assetType);
            Uri uri = new Uri(_clientContext.BaseUri, requestUrl);
            var httpResponseMessage = await GetAsync(uri, _clientContext.AccessToken, _cookieContainer);
            return await httpResponseMessage.Content.ReadAsStringAsync();
        }
        public async Task<ListResult<Instruments>> GetInstruments(string searchTerm, int skippedRows, string assetTypes)
        {
            // BaseUri is joined as plain text, so it must end with "/". The term is URL-escaped.
            // For example, "abc", skip 20 and "Stock" give
            // "ref/v1/instruments?AssetTypes=Stock&keywords=abc&IncludeNonTradable=true&$skip=20".
            string requestUrl = _clientContext.BaseUri?.ToString() + string.Format("ref/v1/instruments?AssetTypes={2}&keywords={0}&IncludeNonTradable=true&$skip={1}", WebUtility.UrlEncode(searchTerm), skippedRows, assetTypes);
            var response = await this.GetAsync(new Uri(requestUrl), this._clientContext.AccessToken, null);
            this._logger.Log(LogLevel.Trace, String.Format("Searching instruments for keyword: {0}", searchTerm));
            if (response.IsSuccessStatusCode)
            {
                string jsonFormat = await response.Content.ReadAsStringAsync();
                // JObject.Parse requires the body to be a single JSON object; an array or
                // malformed text throws here rather than taking the error branch.
                ListResult<Instruments> instSeachResult = JsonConvert.DeserializeObject<ListResult<Instruments>>(JObject.Parse(jsonFormat).ToString());
                // Copies the HTTP status onto the list, so success results have the same shape as
                // the failure branch.
                instSeachResult.StatusCode = response.StatusCode;
                this._logger.Log(LogLevel.Trace, String.Format("Instruments Found for keyword {0} : {1}", searchTerm, jsonFormat));
                return instSeachResult;
            }
            else
            {
                this._logger.Log(LogLevel.Error, String.Format("Exception while searching Instruments {0}", response.ReasonPhrase));
                // On failure the caller gets an empty list that carries only the status; the
                // reason phrase goes only to the log.
                return new ListResult<Instruments>() { StatusCode = response.StatusCode };
            }
        }
        /// <summary>
        /// Works like the three-argument search but also sends $top; for example, top 50 and skip
        /// 100 append "&amp;$top=50&amp;$skip=100". The asset types string is inserted as given,
        /// without URL escaping, while the search term is escaped.
        /// </summary>
        public async Task<ListResult<Instruments>> GetInstruments(string searchTerm, int top, int skippedRows, string assetTypes)
        {
            string requestUrl = _clientContext.BaseUri?.ToString() + string.Format("ref/v1/instruments?AssetTypes={3}&keywords={0}&IncludeNonTradable=true&$top={1}&$skip={2}", WebUtility.UrlEncode(searchTerm), top, skippedRows, assetTypes);
            var response = await this.GetAsync(new Uri(requestUrl), this._clientContext.AccessToken, null);
            this._logger.Log(LogLevel.Trace, String.Format("Searching instruments for keyword: {0}", searchTerm));
            if (response.IsSuccessStatusCode)
            {
                string jsonFormat = await response.Content.ReadAsStringAsync();
                ListResult<Instruments> instSeachResult = JsonConvert.DeserializeObject<ListResult<Instruments>>(JObject.Parse(jsonFormat).ToString());
                instSeachResult.StatusCode = response.StatusCode;
                this._logger.Log(LogLevel.Trace, String.Format("Instruments Found for keyword {0} : {1}", searchTerm, jsonFormat));
                return instSeachResult;
            }
            else
            {
                this._logger.Log(LogLevel.Error, String.Format("Exception while searching Instruments {0}", response.ReasonPhrase));
                return new ListResult<Instruments>() { StatusCode = response.StatusCode };
            }
        }
    }
}
