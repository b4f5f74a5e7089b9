using System;
using Microsoft.AspNet.SignalR.Client;

namespace ZenreVex.Application.Contracts
{
    /// <summary>
    /// Receives what the older, SignalR based streaming connection reports: messages, state
    /// changes, errors and its end.
    /// </summary>
    public interface IStreamingHandler
    {
        /// <summary>
        /// A streaming message, a JSON array of responses that share one reference id.
        /// </summary>
        /// <param name="json">Json string</param>
        void OnData(string json);

        /// <summary>
        /// The connection went from one state to another.
        /// </summary>
        /// <param name="connection">Connection</param>
        /// <param name="change">State change</param>
        void OnStateChange(Connection connection, StateChange change);

        /// <summary>
        /// The connection reported an error.
        /// </summary>
        /// <param name="ex">Exception</param>
        void OnError(Exception ex);

        /// <summary>
        /// The connection has closed.
        /// </summary>
        void OnClosed();
    }
}
