using System;
using System.Net;
using System.Net.Http;

namespace OpenApiClientLib.Models
{
    /// <summary>
    /// Information about the error encountered when the request was sent.
    /// </summary>
    public class HttpErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Gets http StatusCode.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets response received from api.
        /// </summary>
        public Lazy<HttpResponseMessage> Response { get; set; }
    }
}
