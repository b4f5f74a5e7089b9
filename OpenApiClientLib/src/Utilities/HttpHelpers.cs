using Newtonsoft.Json;
using OpenApiClientLib;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace OpenApiClientLib.Utilities
{
    public class HttpHelpers : IHttpHelper
    {
        /// <summary>
        /// The cookie container is shared by every request this instance sends. Gzip and deflate
        /// responses are decompressed before callers read the content.
        /// </summary>
        private readonly HttpClientHandler handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        private readonly HttpClient client;
        private ILogger _logger;

        /// <summary>
        /// The ServicePointManager settings below are process-wide, so they affect every HTTP
        /// connection in the process, not just this client.
        /// </summary>
        public HttpHelpers(ILogger logger)
        {
            client = new HttpClient(handler);
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Set to use TLS
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Suppress HTTP/1.1 Protocol Violation on PATCH.
            ServicePointManager.Expect100Continue = false;
            // Set user agent to be able to track this client towards Renmebex
            client.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("ZenreVex",
                                           ConfigurationManager.AppSettings["version"]));
        }

        /// <summary>
        /// Get async.
        /// </summary>
        /// <param name="uri">Target url</param>
        /// <param name="accessToken">Access token to use</param>
        public async Task<HttpResponseMessage> GetAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null)
        {
            // The match is against the whole URI, query included, and is case-sensitive. A
            // matching call sends no bearer value. The header is set on each request, not on the
            // shared client, so overlapping calls keep their own tokens.
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
            if (!uri.ToString().Contains("document"))
            {
                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                   "Bearer", accessToken);
            }

            var response = await client.SendAsync(httpRequestMessage).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LogRequestInfo(uri, string.Empty, response);
            }
            return response;
        }

        /// <summary>
        /// Delete async
        /// </summary>
        /// <param name="uri">Target url</param>
        /// <param name="accessToken">Access token to use</param>
        public async Task<HttpResponseMessage> DeleteAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null)
        {
            // Add authorization header
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Delete, uri);
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", accessToken);
            var response = await client.SendAsync(httpRequestMessage).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LogRequestInfo(uri, string.Empty, response);
            }
            return response;
        }

        /// <summary>
        /// Post async.
        /// </summary>
        /// <param name="uri">Target url</param>
        /// <param name="accessToken">Access token to use</param>
        /// <param name="request">Request payload</param>
        public async Task<HttpResponseMessage> PostAsync(Uri uri, string accessToken,
                                                         dynamic request, CookieContainer cookieContainer = null)
        {
            // Newtonsoft turns a null request into the literal JSON "null", which is still sent as
            // the body.
            var req = JsonConvert.SerializeObject(request);

            // Add authorization header
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", accessToken);

            // The content is disposed when the call returns. Logging uses the req string, so it
            // does not depend on the disposed content.
            using (var content = new StringContent(req, Encoding.UTF8, "application/json"))
            {
                httpRequestMessage.Content = content;
                var response = await client.SendAsync(httpRequestMessage).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    LogRequestInfo(uri, req, response);
                }

                return response;
            }
        }

        /// <summary>
        /// Put async.
        /// </summary>
        /// <param name="uri">Target url</param>
        /// <param name="accessToken">Access token to use</param>
        /// <param name="request">Request payload</param>
        public async Task<HttpResponseMessage> PutAsync(Uri uri, string accessToken,
                                                        dynamic request, CookieContainer cookieContainer = null)
        {
            var req = JsonConvert.SerializeObject(request);

            // Add authorization header
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, uri);
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", accessToken);

            using (var content = new StringContent(req, Encoding.UTF8, "application/json"))
            {
                httpRequestMessage.Content = content;
                var response = await client.SendAsync(httpRequestMessage).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {                  
                    LogRequestInfo(uri, req, response);
                }

                return response;
            }
        }

        /// <summary>
        /// Patch Async
        /// </summary>
        /// <param name="uri">Target url</param>
        /// <param name="accessToken">Access token to use</param>
        /// <param name="request">Request payload</param>
        public async Task<HttpResponseMessage> PatchAsync(Uri uri,
            string accessToken, dynamic request, CookieContainer cookieContainer = null)
        {
            var req = JsonConvert.SerializeObject(request);
            var content = new StringContent(req, Encoding.UTF8, "application/json");
            // .NET Framework 4.8 has no HttpClient.PatchAsync, so the PATCH request is built by
            // hand and sent through SendAsync.
            var httpRequestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), uri) { Content = content };
            // Add authorization header
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", accessToken);
            var response = await client.SendAsync(httpRequestMessage).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                LogRequestInfo(uri, req, response);
            }

            return response;
        }

        /// <summary>
        /// Only non-success status codes reach here. Exceptions thrown by the send itself pass to
        /// the caller without being logged.
        /// </summary>
        private void LogRequestInfo(Uri uri, string requestBody, HttpResponseMessage responseMessage)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Request failed for endpoint: {uri}");
            // GET and DELETE pass an empty body, so their log entry has no body line.
            if (!string.IsNullOrEmpty(requestBody))
            {
                builder.AppendLine("Request body: " + requestBody);
            }

            // The response's ToString gives the status, reason phrase and headers but not the body
            // content.
            builder.AppendLine("Response details: " + responseMessage.ToString());
            _logger.Log(LogLevel.Debug, builder.ToString());            
        }
    }
}
