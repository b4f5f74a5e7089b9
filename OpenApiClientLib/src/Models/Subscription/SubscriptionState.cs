namespace OpenApiClientLib.Models.Subscription
{
    /// <summary>
    /// The state the server gives a subscription.
    /// </summary>
    public enum SubscriptionState { Active, Suspended, Inactive }
}
