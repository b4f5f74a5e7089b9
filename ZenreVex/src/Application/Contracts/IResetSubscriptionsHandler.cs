namespace ZenreVex.Application.Contracts
{
    /// <summary>
    /// Called with the reference ids of the subscriptions the server asks to reset, or with null
    /// when the message names none.
    /// </summary>
    /// <param name="refIds">Target reference ids, or null.</param>
    public delegate void OnResetSubscriptionHandle(string[] refIds);

    /// <summary>
    /// Turns reset-subscriptions messages into events.
    /// </summary>
    public interface IResetSubscriptionsHandler
    {
        /// <summary>
        /// Raised for a reset-subscriptions message.
        /// </summary>
        event OnResetSubscriptionHandle ResetSubscription;

        /// <summary>
        /// Reads a reset-subscriptions message.
        /// </summary>
        /// <param name="json">The message's JSON payload.</param>
        void HandleStreamingData(string json);
    }
}
