using Newtonsoft.Json;
using OpenApiClientLib.Models.Subscription;
using ZenreVex.Application.Contracts;


[assembly: System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "OnResetSubscription")]

namespace ZenreVex.Application
{
    /// <summary>
    /// Reset subscription handler.
    /// </summary>
    class ResetSubscriptionsHandler : IResetSubscriptionsHandler
    {
        /// <summary>
        /// OnResetSubscription event.
        /// </summary>
        public event OnResetSubscriptionHandle ResetSubscription;

        /// <summary>
        /// Method to handle the reset subscription data.
        /// </summary>
        /// <param name="json">Reset subscription string.</param>
        public void HandleStreamingData(string json)
        {
            // A payload that does not deserialize to the array type raises the event with null.
            // Subscribers therefore see either an id list or null and must handle both.
            try
            {
                var list = JsonConvert.DeserializeObject<ResetSubscriptionsResponse[]>(json);

                // An empty array raises nothing. Otherwise only the first element's target ids are
                // passed on.
                if (list.Length > 0)
                {
                    string[] targetReferences = list[0].TargetReferenceIds;
                    if (ResetSubscription != null)
                        ResetSubscription(targetReferences);
                }
            }
            catch (JsonSerializationException)
            {
                // Reset subscription message without any target reference ids.
                if (ResetSubscription != null)
                    ResetSubscription(null);
            }
        }
    }
}
