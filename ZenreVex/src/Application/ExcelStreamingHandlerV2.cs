/*
 * Receives websocket messages that are already sorted by type, decodes each UTF-8 payload and
 * passes it to the heartbeat, reset-subscription or subscription data handler given to the
 * constructor. Each message type arrives through its own method, so no reference id is read here
 * to choose a route. Subscription data is wrapped in a new JSON object that carries the message's
 * ReferenceId beside the parsed payload, and it is passed on with true as the second argument.
 * When an OAuth2 token is stored, Reconnect clears all subscriptions, starts the streaming client
 * under an updated context id and queues a formula refresh on Excel.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Practices.Unity;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Models;
using ZenreVex.Application.Contracts;
using ZenreVex.Properties;
using ZenreVex.Utilities;
using OpenApiClientLib.Models.Subscription;
using OpenApiSecurityLib.Services;
using OpenApiClientLib.Utilities;
using Microsoft.AspNet.SignalR.Client;
using System.Threading;
using Newtonsoft.Json;
using System.Linq;
using ExcelDna.Integration;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Dynamic;

[assembly: System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "OnClosed")]

namespace ZenreVex.Application
{
    /// <summary>
    /// Represents the custom websocket frame for Excel
    /// </summary>
    public class ExcelStreamingHandlerV2 : IStreamingHandlerV2
    {
        /// <summary>
        /// Used to log information and errors
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Heartbeat handler
        /// </summary>
        private readonly IHeartBeatHandler _heartBeatHandler;

        /// <summary>
        /// Reset subscription handler.
        /// </summary>
        private readonly IResetSubscriptionsHandler _resetSubscriptionHandler;

        /// <summary>
        /// Receives streaming data
        /// </summary>
        private readonly ISubscriptionDataHandler _subscriptionDataHandler;

        /// <summary>
        /// Initializes a new instance of the ExcelStreamingHandler class
        /// </summary>
        /// <param name="resetSubscriptionsHandler">Reset subscription handler</param>
        /// <param name="heartBeatHandler">Heartbeat handler</param>
        /// <param name="subscriptionDataHandler">Receives streaming data</param>
        /// <param name="logger">Used for logging</param>
        public ExcelStreamingHandlerV2(IResetSubscriptionsHandler resetSubscriptionsHandler, IHeartBeatHandler heartBeatHandler, ISubscriptionDataHandler subscriptionDataHandler, ILogger logger)
        {
            // All four dependencies are required. Each check throws an ArgumentNullException
            // naming the missing parameter before anything is stored.
            if (heartBeatHandler == null)
            {
                throw new ArgumentNullException(nameof(heartBeatHandler));
            }
            _heartBeatHandler = heartBeatHandler;

            if (resetSubscriptionsHandler == null)
            {
                throw new ArgumentNullException(nameof(resetSubscriptionsHandler));
            }
            _resetSubscriptionHandler = resetSubscriptionsHandler;

            if (subscriptionDataHandler == null)
            {
                throw new ArgumentNullException(nameof(subscriptionDataHandler));
            }
            _subscriptionDataHandler = subscriptionDataHandler;

            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }
            _logger = logger;
        }

        /// <summary>
        /// Handle the heart beat message
        /// </summary>
        /// <param name="webSocketMessage">Streaming message</param>
        public void OnHeartbeat(WebSocketMessage webSocketMessage)
        {
            // The decoded text is parsed here only to decide whether to log and forward; the
            // heartbeat handler receives the same string and parses it again.
            var data = DecodeWebSocketMessagePayload(webSocketMessage);
            var heartbeats = JsonConvert.DeserializeObject<HeartbeatReponse[]>(data);
            // An empty array is dropped without logging. The log lists only the ids of the first
            // entry, so ids "a" and "b" are joined as "a,b", but the whole decoded string is
            // forwarded.
            if (heartbeats.Any())
            {
                string haertbeatDetails = String.Join(",", heartbeats.First().HeartBeats.Select(h => h.OriginatingReferenceId));
                _logger.Log(LogLevel.Information, string.Format("{0}\tHeartBeat control message received for reference ids {1}.", webSocketMessage.MessageId, haertbeatDetails));

                _heartBeatHandler.HandleStreamingData(data);
            }
        }

        /// <summary>
        /// Handle reset subscription message
        /// </summary>
        /// <param name="webSocketMessage">Streaming message</param>
        public void OnResetSubscription(WebSocketMessage webSocketMessage)
        {
            // The payload is not parsed here: the reset handler does its own deserializing and
            // receives the decoded text unchanged.
            var data = DecodeWebSocketMessagePayload(webSocketMessage);
            _resetSubscriptionHandler.HandleStreamingData(data);
        }

        /// <summary>
        /// Handle subscription messages
        /// </summary>
        /// <param name="webSocketMessage">Streaming message</param>
        public void OnSubscriptionData(WebSocketMessage webSocketMessage)
        {
            var data = DecodeWebSocketMessagePayload(webSocketMessage);

            // The payload is rebuilt with its reference id. With ReferenceId "r1" and payload
            // {"Bid":1}, the result is {"ReferenceId":"r1","Data":{"Bid":1}}, which the
            // subscription handler receives as a string.
            dynamic jsonPayload = new JObject();
            jsonPayload.ReferenceId = webSocketMessage.ReferenceId;
            jsonPayload.Data = JsonConvert.DeserializeObject(data);//creates new object with only required data and avoid redundacy

            if (_subscriptionDataHandler == null)
            {
                _logger.Log(LogLevel.Warning, "No subscription handler found for data -" + data);
                return;
            }

            // true goes with this rebuilt shape, while the first handler passes false with the raw
            // frame.
            _subscriptionDataHandler.HandleSubscriptionData(jsonPayload.ToString(), true);
        }

        /// <summary>
        /// Reconnects the streaming connection and refreshes all formulas
        /// </summary>
        /// <returns></returns>
        public async Task Reconnect()
        {
            // Reconnect does nothing without a stored OAuth2 token, because the new connection
            // needs its access token.
            var tokenStorageService = DIEngine.Container.Resolve<TokenStorageService>();

            if (tokenStorageService.OAuth2Token == null)
                return;

            // This is a blocking sleep inside an async method, so the calling thread is held for
            // five seconds before any reconnection step.
            System.Threading.Thread.Sleep(5000);//wait till application call the close method

            var webSocketClient = DIEngine.Container.Resolve<StreamingClientV2>();
            var apiClient = DIEngine.Container.Resolve<ApiClient>();

            _logger.Log(LogLevel.Information, "Closing all subscriptions.");

            // Clearing is awaited to the end before the context id changes and Start is called.
            await _subscriptionDataHandler.ClearAllSubscriptions();

            _logger.Log(LogLevel.Information, "Trying reconnection.");

            // Start below reads ClientContext.ContextId after this update, so the new connection
            // uses the updated id.
            apiClient.ClientContext.UpdateContextId();

            // Start is awaited, so any failure propagates to the caller of Reconnect, and in that
            // case no formula refresh is queued.
            await webSocketClient.Start(apiClient.ClientContext.StreamingCloudConnectUri,
                                apiClient.ClientContext.StreamingCloudAuthorizeUri,
                                tokenStorageService.OAuth2Token.AccessToken,
                                apiClient.ClientContext.ContextId,
                                apiClient.ClientContext.CookieContainer,
                                new CancellationTokenSource());
            
            _logger.Log(LogLevel.Information, "Trying to refresh all formulas.");

            // QueueAsMacro runs the delegate later on Excel's main thread in a macro context, as
            // Excel-DNA requires for recalculation. Reconnect completes without waiting for the
            // refresh.
            ExcelAsyncUtil.QueueAsMacro(delegate
            {
                UserDefinedFunctions.OpenAPIRefreshFormula();//refresh functions manually
            });

        }

        /// <summary>
        /// UTF8 decoding of webSocketMessage payload
        /// </summary>
        /// <param name="webSocketMessage"></param>
        /// <returns></returns>
        private string DecodeWebSocketMessagePayload(WebSocketMessage webSocketMessage)
        {
            // Payload bytes are read as UTF-8 text; every handler method here decodes through this
            // helper before parsing.
            return Encoding.UTF8.GetString(webSocketMessage.Payload);
        }
    }
}
