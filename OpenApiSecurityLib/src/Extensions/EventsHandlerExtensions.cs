/*
 * Extension that raises an event handler only when it has subscribers, so callers can skip the
 * null check.
 */
using System;

namespace OpenApiSecurityLib.Extensions
{
    public static class EventsHandlerExtensions
    {
        public static void SafeInvoke<TEventArgs>(this EventHandler<TEventArgs> handler,
            object sender, TEventArgs args) where TEventArgs : EventArgs
        {
            handler?.Invoke(sender, args);
        }
    }
}
