using OpenApiClientLib.Models.Subscription;

namespace ZenreVex.Application.Contracts
{
    /// <summary>
    /// Called with the heartbeats of one heartbeat message.
    /// </summary>
    /// <param name="heartBeats">One entry per subscription the message names.</param>
    public delegate void OnHeartBeatHandler(HeartBeat[] heartBeats);

    /// <summary>
    /// Called when it is time to look for subscriptions that have gone quiet.
    /// </summary>
    public delegate void CheckInactivityTimeHandler();

    /// <summary>
    /// Turns heartbeat messages into events, and asks at intervals for an inactivity check.
    /// </summary>
    public interface IHeartBeatHandler
    {
        /// <summary>
        /// Raised for a heartbeat message that names at least one subscription.
        /// </summary>
        event OnHeartBeatHandler OnHeartBeat;

        /// <summary>
        /// Raised at intervals, whether or not heartbeats arrive.
        /// </summary>
        event CheckInactivityTimeHandler CheckInactivityTime;

        /// <summary>
        /// Reads a heartbeat message.
        /// </summary>
        /// <param name="json">The message's JSON payload.</param>
        void HandleStreamingData(string json);
    }
}
