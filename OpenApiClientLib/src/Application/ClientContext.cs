using OpenApiClientLib.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace OpenApiClientLib.Application
{
    /// <summary>
    /// The signed-in session: where the OpenAPI and its streaming service are, the access token,
    /// the cookies, the streaming context id and the client's keys and accounts.
    /// </summary>
    public class ClientContext
    {
        private static long _referenceIdCounter;

        public ClientContext(Uri baseUri, Uri streamingIsAliveUri, Uri streamingCloudConnectUri, Uri streamingCloudAuthorizeUri)
        {
            BaseUri = baseUri;
            StreamingIsAliveUri = streamingIsAliveUri;
            StreamingCloudConnectUri = streamingCloudConnectUri;
            StreamingCloudAuthorizeUri = streamingCloudAuthorizeUri;
            CookieContainer = new CookieContainer();
            UpdateContextId();
        }

        public Uri BaseUri { get; }
        public Uri StreamingIsAliveUri { get; }
        public Uri StreamingCloudConnectUri { get; }
        public Uri StreamingCloudAuthorizeUri { get; }
        public CookieContainer CookieContainer { get; }
        public string AccessToken { get; set; }
        public string ContextId { get; set; }
        public string ClientKey { get; set; }
        public string AccountKey { get; set; }
        public string DefaultCurrency { get; set; }
        public IEnumerable<AccountData> Accounts { get; set; }

        /// <summary>
        /// A new streaming context: the subscriptions of the old one end with its connection.
        /// </summary>
        public void UpdateContextId()
        {
            ContextId = "excel_" + DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// A reference id unique in the process, e.g. "balances_A1_7".
        /// </summary>
        public static string GetNextReferenceId(string prefix)
        {
            return prefix + "_" + Interlocked.Increment(ref _referenceIdCounter);
        }
    }
}
