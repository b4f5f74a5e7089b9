/*
 * Holds one page of a list response: its items of type T, the next-page link and the HTTP status.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using System.Runtime.Serialization;

namespace OpenApiClientLib.Models
{
    [JsonObject]
    public class ListResult<T>
    {
        /// <summary>
        /// Mapped from the "__next" key; stays null when the JSON lacks it.
        /// </summary>
        [DataMember(Name = "__next")]
        [JsonProperty("__next")]
        public Uri NextLink { get; set; }
        [DataMember(Name = "Data")]
        [JsonProperty("Data")]
        public List<T> Data { get; set; }
        /// <summary>
        /// Gets or Sets StatusCode
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
    }
}
