/*
 * Wraps one shared HttpClient to send GET and POST requests and deserialize successful responses
 * into T. The GetAsync and PostAsync overloads all funnel into SendAsync, which turns anonymous
 * objects into headers and into either a query string for GET or a form-encoded body for other
 * methods. The constructor also sets process-wide ServicePointManager options, and any failure
 * during a send rebuilds the HttpClient before the exception is passed on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using OpenApiSecurityLib.Models;

namespace OpenApiSecurityLib.Services
{
    /// <summary>
    /// Manager for HTTP applications
    /// </summary>
    public class RestClient : IRestClient
    {
        // Handler
        private HttpClientHandler _handler;

        // HttpClient
        private HttpClient _httpClient;

        /// <summary>
        /// Constructor
        /// </summary>
        public RestClient()
        {
            InitializeHttpClient();
            // These settings are global to the process: only TLS 1.2 is offered, and request
            // bodies are sent without waiting for a 100-Continue reply.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
        }

        private void InitializeHttpClient()
        {
            // Uses the system default proxy with the logged-in user's default credentials.
            var proxy = WebRequest.DefaultWebProxy;
            proxy.Credentials = CredentialCache.DefaultCredentials;

            _handler = new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                Proxy = proxy
            };

            _httpClient = new HttpClient(_handler);
        }

        /// <summary>
        /// Get 
        /// </summary>
        public async Task<T> GetAsync<T>(string resource) where T : class
        {
            return await this.GetAsync<T>(resource, null, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Get
        /// </summary>
        public async Task<T> GetAsync<T>(string resource, object urlContent, object headers) where T : class
        {
            return await this.SendAsync<T>(resource, HttpMethod.Get, urlContent, headers).ConfigureAwait(false);
        }

        /// <summary>
        /// Post
        /// </summary>
        public async Task<T> PostAsync<T>(string resource) where T : class
        {
            return await this.PostAsync<T>(resource, null, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Post
        /// </summary>
        public async Task<T> PostAsync<T>(string resource, object urlContent, object headers) where T : class
        {
            return await this.SendAsync<T>(resource, HttpMethod.Post, urlContent, headers).ConfigureAwait(false);
        }

        /// <summary>
        /// Send Async Http
        /// </summary>
        public async Task<T> SendAsync<T>(string resource, HttpMethod method, object urlContent, object headers) where T : class
        {
            T result;

            try
            {
                // Headers live on the shared client, so they are cleared and re-added on every
                // call; headers from a previous request never carry over.
                _httpClient.DefaultRequestHeaders.Clear();

                if (headers != null)
                {
                    var headersMap = AnonymousObjectToDictionary(headers);
                    foreach (var item in headersMap)
                    {
                        // Triple underscores in a property name become hyphens, e.g.
                        // X___Request___Id becomes the header X-Request-Id.
                        _httpClient.DefaultRequestHeaders.Add(item.Key.Replace("___", "-"), item.Value);
                    }
                }


                var msg = new HttpRequestMessage(method, resource);

                if (urlContent != null)
                {
                    var urlContentDictionary = AnonymousObjectToDictionary(urlContent);
                    if (method == HttpMethod.Get)
                        msg.RequestUri = new Uri(resource + (resource.Contains("?") ? "&" : "?") + await new FormUrlEncodedContent(urlContentDictionary).ReadAsStringAsync().ConfigureAwait(false), UriKind.RelativeOrAbsolute);
                    else
                        msg.Content = new FormUrlEncodedContent(urlContentDictionary);
                }


                var response = await _httpClient.SendAsync(msg).ConfigureAwait(false);
                // Any non-2xx status throws before the body is read, carrying the status code.
                if (!response.IsSuccessStatusCode)
                {
                    throw new OpenApiHttpRequestException("Http error", response.StatusCode);
                }

                result = await response.Content.ReadAsAsync<T>().ConfigureAwait(false);

            }
            catch (Exception)
            {
                // On any failure, including the HTTP error above, the client and handler are
                // replaced, with a fresh cookie container, and the original exception is rethrown
                // unchanged.
                _httpClient.Dispose();
                InitializeHttpClient();
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reads public properties through TypeDescriptor into name/value strings; a null property
        /// value becomes an empty string, and a null bag gives an empty list.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> AnonymousObjectToDictionary(object propertyBag)
        {

            var returnedValue = new Dictionary<string, string>();

            if (propertyBag != null)
            {
                foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(propertyBag))
                {
                    object value = descriptor.GetValue(propertyBag);
                    returnedValue.Add(descriptor.Name, (value != null) ? value.ToString() : "");
                }
            }

            return returnedValue;
        }

    }
}
