using OpenApiClientLib.Models;
using System.Threading.Tasks;

namespace OpenApiClientLib.Contract
{
    /// <summary>
    /// Receives what the streaming web socket (StreamingClientV2) reads, one call per message,
    /// in the order the messages arrive.
    /// </summary>
    public interface IStreamingHandlerV2
    {
        /// <summary>
        /// A message with the reference id "_heartbeat".
        /// </summary>
        /// <param name="webSocketMessage">Streaming message</param>
        void OnHeartbeat(WebSocketMessage webSocketMessage);

        /// <summary>
        /// A message with the reference id "_resetsubscriptions".
        /// </summary>
        /// <param name="webSocketMessage">Streaming message</param>
        void OnResetSubscription(WebSocketMessage webSocketMessage);

        /// <summary>
        /// A message for the subscription whose reference id it carries.
        /// </summary>
        /// <param name="webSocketMessage">Streaming message</param>
        void OnSubscriptionData(WebSocketMessage webSocketMessage);

        /// <summary>
        /// The connection was lost, or the server asked to disconnect, without StopWebSocket
        /// having been called: start a new connection.
        /// </summary>
        Task Reconnect();
    }
}
