/*
 * Static helpers that post OAuth2 token requests to the authorization server: one trades an
 * authorization code, the other a refresh token, for an OpenApiOAuth2TokenResponse. Both build the
 * form fields and a Basic Authorization header as anonymous objects, whose property names
 * RestClient turns into field and header names. Both then await its PostAsync, so HTTP failures
 * surface as the exceptions RestClient throws.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Models;

namespace OpenApiSecurityLib.Services
{
    public class OpenApiService
    {
        public static async Task<OpenApiOAuth2TokenResponse> ProcessAuthorizationCodeRequest(string authorizationServerUrl, string applicationKey, string applicationSecret, string authorizationCode, ILogger logger, IRestClient restClient)
        {
            // Property names here become the form field names grant_type and code in the POST
            // body.
            var content = new
            {
                grant_type = "authorization_code",
                code = authorizationCode
            };

            var headers = new
            {
                Authorization = CreateBasicAuthenticationHeader(applicationKey, applicationSecret)
            };

            logger.Log(LogLevel.Trace, string.Format("Calling {0} to process authorization code", authorizationServerUrl));

            return await restClient.PostAsync<OpenApiOAuth2TokenResponse>(authorizationServerUrl, content, headers).ConfigureAwait(false);
        }

        public static async Task<OpenApiOAuth2TokenResponse> ProcessRefreshTokenRequest(string authorizationServerUrl, string applicationKey, string applicationSecret, string refreshToken, ILogger logger, IRestClient restClient)
        {
            // Same request shape as the code exchange, with grant_type refresh_token and the
            // refresh token in the refresh_token field.
            var content = new
            {
                grant_type = "refresh_token",
                refresh_token = refreshToken
            };

            var headers = new
            {
                Authorization = CreateBasicAuthenticationHeader(applicationKey, applicationSecret)
            };

            logger.Log(LogLevel.Debug, string.Format("Calling {0} to process refresh token", authorizationServerUrl));

            return await restClient.PostAsync<OpenApiOAuth2TokenResponse>(authorizationServerUrl, content, headers).ConfigureAwait(false);
        }

        /// <summary>
        /// Joins key and secret with a colon, then UTF-8 encodes and Base64s the result: key "a"
        /// and secret "b" give "Basic YTpi".
        /// </summary>
        private static string CreateBasicAuthenticationHeader(string applicationKey, string applicationSecret)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", applicationKey, applicationSecret)));
        }
    }
}
