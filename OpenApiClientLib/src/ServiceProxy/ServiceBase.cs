/*
 * Wraps an injected HTTP helper so that each verb method awaits the helper's response, checks its
 * status code and, on a non-success status, fires the OnHttpError event before returning the same
 * response. No exception is thrown here for error statuses, so callers learn of failures either
 * through the event or by checking the returned response themselves.
 */
using OpenApiClientLib.Models;
using OpenApiClientLib.Utilities;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
namespace OpenApiClientLib.ServiceProxy
{
    public class ServiceBase
    {
        /// <summary>
        /// Performs the actual requests; every verb method below delegates to it and only adds the
        /// status check.
        /// </summary>
        private readonly IHttpHelper _httpHelpers;
        public ServiceBase(IHttpHelper httpHelpers)
        {
            _httpHelpers = httpHelpers;
        }
        public async Task<HttpResponseMessage> PostAsync(Uri uri, string accessToken, dynamic request, CookieContainer cookieContainer = null)
        {
            // ConfigureAwait(false) lets the continuation run without the captured context. A 404
            // response raises the event and is then still returned unchanged.
            var response = await _httpHelpers.PostAsync(uri, accessToken, request, cookieContainer).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                RaiseHttpError(response);
            }

            return response;
        }
        public async Task<HttpResponseMessage> GetAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null)
        {
            var response = await _httpHelpers.GetAsync(uri, accessToken, cookieContainer).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                RaiseHttpError(response);
            }

            return response;
        }
        public async Task<HttpResponseMessage> DeleteAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null)
        {
            var response = await _httpHelpers.DeleteAsync(uri, accessToken, cookieContainer).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                RaiseHttpError(response);
            }

            return response;
        }
        public async Task<HttpResponseMessage> PutAsync(Uri uri, string accessToken, dynamic request, CookieContainer cookieContainer = null)
        {
            var response = await _httpHelpers.PutAsync(uri, accessToken, request, cookieContainer).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                RaiseHttpError(response);
            }

            return response;
        }
        public async Task<HttpResponseMessage> PatchAsync(Uri uri, string accessToken, dynamic request, CookieContainer cookieContainer = null)
        {
            var response = await _httpHelpers.PatchAsync(uri, accessToken, request, cookieContainer).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                RaiseHttpError(response);
            }

            return response;
        }
            /// <summary>
            /// Raised only for non-success responses; with no subscribers, failures surface solely
            /// through the returned status.
            /// </summary>
            public event HttpErrorHandler OnHttpError;
 

            public void RaiseHttpError(HttpResponseMessage response)
            {
                // With no handler attached, nothing is raised and the call returns quietly.
                if (OnHttpError != null)
                {
                    // The Lazy wraps the already received response, so its Value is the same
                    // object the calling verb method returns.
                    OnHttpError(this, new HttpErrorEventArgs() { StatusCode = response.StatusCode, Response = new Lazy<HttpResponseMessage>(() => { return response; }) });
                }
            }
    }
}
