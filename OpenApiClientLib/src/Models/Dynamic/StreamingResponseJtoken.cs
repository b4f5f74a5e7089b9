using OpenApiClientLib.Models.Subscription;
using Newtonsoft.Json.Linq;

namespace OpenApiClientLib.Models.Dynamic
{
    /// <summary>
    /// Untyped variants that keep the payload as a JToken for callers that read the JSON without a
    /// model.
    /// </summary>
    public class SubscriptionResponseDynamic : SubscriptionResponse<JToken>
    {
        /// <summary>
        /// The comma-separated JSON paths shown for the snapshot's items (not part of the reply).
        /// </summary>
        public string Fields { get; set; }
    }

    public class StreamingResponseJtoken : StreamingResponse<JToken> { }
}
