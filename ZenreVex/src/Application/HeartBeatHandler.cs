using System;
using System.Timers;
using Newtonsoft.Json;
using OpenApiClientLib.Models.Subscription;
using ZenreVex.Application.Contracts;

[assembly: System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "OnHeartBeat")]

namespace ZenreVex.Application
{
    /// <summary>
    /// Custom heartbeat handler for excel.
    /// </summary>
    class HeartBeatHandler : IDisposable, IHeartBeatHandler
    {
        /// <summary>
        /// If inactive for 60 seconds, the connection is considered lost.
        /// </summary>
        private const int InactivityTimeout = 60;

        /// <summary>
        /// Dispose status.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Inactivity timer.
        /// </summary>
        private readonly System.Timers.Timer _inactivityTimer;

        /// <summary>
        /// Initializes a new instance of the HeartBeatHandler class
        /// Sets the interval to 60 seconds (same as inactivity timeout).
        /// </summary>
        public HeartBeatHandler()
        {
            // The timer fires every 60000 ms whether or not heartbeats arrive. It measures nothing
            // itself; it only asks subscribers to check via CheckInactivityTime.
            _inactivityTimer = new System.Timers.Timer(60000) { AutoReset = true };
            // Removing before adding keeps the handler attached exactly once.
            _inactivityTimer.Elapsed -= new ElapsedEventHandler(_inactivityTimer_Elapsed);
            _inactivityTimer.Elapsed += new ElapsedEventHandler(_inactivityTimer_Elapsed);
            _inactivityTimer.Start();
        }

        /// <summary>
        /// Inactivity timer.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Poll argument.</param>
        private void _inactivityTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, so CheckInactivityTime subscribers run
            // off Excel's main thread.
            if (CheckInactivityTime != null)
                CheckInactivityTime();
        }

        /// <summary>
        /// Triggers an event if a heartbeat is received.
        /// </summary>
        public event OnHeartBeatHandler OnHeartBeat;

        /// <summary>
        /// Triggers an event when a heartbeat is polled.
        /// </summary>
        public event CheckInactivityTimeHandler CheckInactivityTime;

        /// <summary>
        /// Parses heartbeat strings to an object.
        /// Triggers an OnHeartBeat event if a valid heartbeat is passed in.
        /// </summary>
        /// <param name="json">Heart beat string.</param>
        public void HandleStreamingData(string json)
        {
            var list = JsonConvert.DeserializeObject<HeartbeatReponse[]>(json);

            // Only the first response element is used, and an empty array raises no event.
            if (list.Length > 0)
            {
                HeartBeat[] heartBeats = list[0].HeartBeats;
                if (OnHeartBeat != null)
                    OnHeartBeat(heartBeats);
            }
        }

        #region IDispose members
        /// <summary>
        /// Method to dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Method to dispose.
        /// </summary>
        /// <param name="disposing">If disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose does nothing. The timer is disposed only on the explicit Dispose
            // path, not from a finalizer.
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_inactivityTimer != null)
                        _inactivityTimer.Dispose();
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
