using OpenApiClientLib.Models.Subscription;
using Newtonsoft.Json.Linq;

namespace OpenApiClientLib.Models.Dynamic
{
    /// <summary>
    /// Untyped variants that keep the payload as a JToken for callers that read the JSON without a
    /// model.
    /// </summary>
    public class SubscriptionResponseDynamic : SubscriptionResponse<JToken> {}

    public class StreamingResponseJtoken : StreamingResponse<JToken> { }
}
