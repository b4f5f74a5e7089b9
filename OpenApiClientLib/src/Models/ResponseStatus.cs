using OpenApiClientLib.Models.Orders;
using System.Collections.Generic;
using System.Net.Http;

namespace OpenApiClientLib.Models
{
    public class ResponseStatus
    {
        /// <summary>
        /// This is the only way to set the three status properties. Their private setters are
        /// skipped by Newtonsoft by default. A null response throws before anything is assigned.
        /// </summary>
        public void SetResponseStatusCode(HttpResponseMessage response)
        {
            StatusCode = response.StatusCode;
            ReasonPhrase = response.ReasonPhrase;
            IsSuccessStatusCode = response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Set only through SetResponseStatusCode, so it stays null until that is called.
        /// </summary>
        public string ReasonPhrase { get; private set; }
        public System.Net.HttpStatusCode StatusCode { get; private set; }
        public bool IsSuccessStatusCode { get; private set; }

        /// <summary>
        /// Gets or sets ErrorInfo
        /// </summary>
        public ErrorResponse ErrorInfo { get; set; }

        /// <summary>
        /// Gets or sets ErrorCode
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets Message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets ModelState
        /// </summary>
        public Dictionary<string, string[]> ModelState { get; set; }
    }
}
