/*
 * Routes text frames from the streaming connection to the handler that owns them, and restarts the
 * connection after it closes. OnData reads the reference id of the incoming array. Heartbeat and
 * reset-subscription frames go to their own handlers, and every other frame goes to the
 * subscription data handler with false as its second argument. OnStateChange and OnClosed share
 * the _isConnected flag: the first sets it when the state becomes Connected, and the second clears
 * it. While an OAuth2 token is stored, OnClosed starts the streaming client again with a fresh
 * context id and then refreshes the add-in's formulas through
 * UserDefinedFunctions.OpenAPIRefreshFormula.
 */
using System;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Practices.Unity;
using Newtonsoft.Json;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiClientLib.Models.Subscription;
using OpenApiClientLib.Utilities;
using ZenreVex.Application.Contracts;
using ZenreVex.Properties;
using ZenreVex.Utilities;
using OpenApiSecurityLib.Services;
using System.Threading;

[assembly: System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "OnClosed")]

namespace ZenreVex.Application
{
    /// <summary>
    /// Represents the custom websocket frame for Excel
    /// </summary>
    public class ExcelStreamingHandler : IStreamingHandler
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
        /// Started
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// Error message raised flag.
        /// </summary>
        private bool _errorMessageRaised;

        /// <summary>
        /// Initializes a new instance of the ExcelStreamingHandler class
        /// </summary>
        /// <param name="resetSubscriptionsHandler">Reset subscription handler</param>
        /// <param name="heartBeatHandler">Heartbeat handler</param>
        /// <param name="subscriptionDataHandler">Receives streaming data</param>
        /// <param name="logger">Used for logging</param>
        public ExcelStreamingHandler(IResetSubscriptionsHandler resetSubscriptionsHandler, IHeartBeatHandler heartBeatHandler, ISubscriptionDataHandler subscriptionDataHandler, ILogger logger)
        {
            // The heartbeat, reset and data handlers are each checked before they are stored, so a
            // missing one fails construction with an ArgumentNullException naming that parameter
            // instead of failing later inside OnData.
            if (heartBeatHandler == null)
            {
                throw new ArgumentNullException("heartBeatHandler");
            }
            _heartBeatHandler = heartBeatHandler;

            if (resetSubscriptionsHandler == null)
            {
                throw new ArgumentNullException("resetSubscriptionsHandler");
            }
            _resetSubscriptionHandler = resetSubscriptionsHandler;

            if (subscriptionDataHandler == null)
            {
                throw new ArgumentNullException("subscriptionDataHandler");
            }
            _subscriptionDataHandler = subscriptionDataHandler;


            if (resetSubscriptionsHandler == null)
            {
                throw new ArgumentNullException("logger");
            }
            _logger = logger;
        }

        /// <summary>
        /// Handle streaming data
        /// </summary>
        /// <param name="json">Json string</param>
        public void OnData(string json)
        {
            try
            {
                // The frame is parsed as a StreamingResponse array only to find its reference id;
                // the branch that handles it parses the same string again. Any parse error ends in
                // the catch block below, which logs it instead of throwing back to the caller.
                var type = ModelHelper.GetReferenceId(JsonConvert.DeserializeObject<StreamingResponse[]>(json));

                // Matching ignores case: a reference id of "_HeartBeat" is lowered to "_heartbeat"
                // and takes the first branch. A null id throws here and also ends in the catch
                // block.
                switch (type.ToLowerInvariant())
                {
                    case "_heartbeat":
                        _logger.Log(LogLevel.Debug, string.Format("HeartBeat request received.request is {0}", json));
                        // The frame is forwarded only when the array holds at least one entry; an
                        // empty array "[]" is logged and then dropped.
                        var hb = JsonConvert.DeserializeObject<HeartbeatReponse[]>(json);
                        if (hb.Length > 0)
                            _heartBeatHandler.HandleStreamingData(json);
                        break;

                    case "_resetsubscriptions":
                        _logger.Log(LogLevel.Information, string.Format("ResetSubscription request received.request is {0}", json));
                        // The same rule applies here: a reset frame is forwarded only when at
                        // least one response entry was parsed.
                        var rs = JsonConvert.DeserializeObject<ResetSubscriptionsResponse[]>(json);
                        if (rs.Length > 0)
                            _resetSubscriptionHandler.HandleStreamingData(json);
                        break;

                    default:
                        {
                            if (_subscriptionDataHandler == null)
                            {
                                _logger.Log(LogLevel.Warning, "No subscription handler found for data -" + json);
                                return;
                            }
                            // Any other reference id counts as subscription data, and the raw json
                            // is passed unchanged with false. The V2 handler passes true instead,
                            // with a payload it rebuilds itself.
                            _subscriptionDataHandler.HandleSubscriptionData(json, false);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // The raw frame and the exception are both logged so that a bad message can be
                // traced. The exception is not rethrown, so OnData always returns normally.
                _logger.Log(LogLevel.Warning, "OnData method received data :" + json);
                _logger.Log(LogLevel.Error, "Error on received data parsing :" + e);
            }
        }

        /// <summary>
        /// Handle streaming connection state changed
        /// </summary>
        /// <param name="connection">Connection</param>
        /// <param name="change">State change</param>
        public void OnStateChange(Connection connection, StateChange change)
        {
            // Invariant culture keeps the state names in the log the same on every machine locale.
            string logMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                              "Streaming connection state change from: '{0}' to '{1}'",
                                              change.OldState,
                                              change.NewState);

            // Only a change into Connected sets the flag, and other states leave it as it is. In
            // this class, only OnClosed clears it again.
            if (change.NewState == ConnectionState.Connected)
                _isConnected = true;

            _logger.Log(LogLevel.Information, string.Format("{0}", logMessage));
        }

        /// <summary>
        /// Handle streaming error
        /// </summary>
        /// <param name="ex">Exception</param>
        public void OnError(Exception ex)
        {
            // The whole exception, including its stack trace, goes to the log.
            _logger.Log(LogLevel.Error, string.Format("Streaming connection error: {0}", ex));

            if (_errorMessageRaised == false)
            {
                _errorMessageRaised = true;
            }
        }

        /// <summary>
        /// Handle streaming connection closed
        /// </summary>
        public void OnClosed()
        {
            // Cleared first, so the check further down starts a new connection unless a Connected
            // state change arrives during the wait below.
            _isConnected = false;

            // Ignore error and closed event since there is no clean way to shutdown all connections.
            var tokenStorageService = DIEngine.Container.Resolve<TokenStorageService>();
            // Without a stored OAuth2 token there is no access token to authorize a new
            // connection, so the method stops after clearing the flag.
            if (tokenStorageService.OAuth2Token == null)
                return;

            // Blocks the calling thread for five seconds before any reconnection step is taken.
            System.Threading.Thread.Sleep(5000);//wait till application call the close method
            _logger.Log(LogLevel.Information, "Streaming connection closed");


            // Both objects come from the shared container, so the restart reuses the streaming
            // client and client context that the rest of the add-in already holds.
            var webSocketClient = DIEngine.Container.Resolve<StreamingClientV2>();
            var apiClient = DIEngine.Container.Resolve<ApiClient>();

            _logger.Log(LogLevel.Debug, "Trying Reconnection:");

            // A new id built from the current UTC ticks is stored before Start, so the new
            // connection is opened under a context id different from the closed one.
            apiClient.ClientContext.ContextId = "excel_" + DateTime.UtcNow.Ticks.ToString();


            //not a fault.. close called and then close again..
            if (_isConnected == false)
            {

                // Wait blocks OnClosed until the connection attempt ends, and a failed attempt
                // surfaces here as an AggregateException. The new CancellationTokenSource is not
                // kept, so this start cannot be cancelled from this class.
                webSocketClient.Start(apiClient.ClientContext.StreamingCloudConnectUri,
                                    apiClient.ClientContext.StreamingCloudAuthorizeUri,
                                    tokenStorageService.OAuth2Token.AccessToken,
                                    apiClient.ClientContext.ContextId,
                                    apiClient.ClientContext.CookieContainer,
                                    new CancellationTokenSource()).Wait();

                // The flag is reset and the formulas are refreshed only after Start has returned,
                // so the refresh runs once the new connection is up.
                _errorMessageRaised = false;
                UserDefinedFunctions.OpenAPIRefreshFormula();//refresh functions manually
            }
        }
    }
}
