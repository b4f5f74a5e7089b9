/*
 * Declares an asynchronous HTTP abstraction, one method per verb, each taking a URI and access
 * token and returning the raw response.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;

namespace OpenApiClientLib.Utilities
{
    public interface IHttpHelper
    {
        Task<HttpResponseMessage> GetAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null);
        Task<HttpResponseMessage> DeleteAsync(Uri uri, string accessToken, CookieContainer cookieContainer = null);
        /// <summary>
        /// Only post, put and patch take a request body, typed as plain object.
        /// </summary>
        Task<HttpResponseMessage> PostAsync(Uri uri, string accessToken, Object request, CookieContainer cookieContainer = null);
        Task<HttpResponseMessage> PutAsync(Uri uri, string accessToken, Object request, CookieContainer cookieContainer = null);
        Task<HttpResponseMessage> PatchAsync(Uri uri, string accessToken, Object request, CookieContainer cookieContainer = null);
    }
}
