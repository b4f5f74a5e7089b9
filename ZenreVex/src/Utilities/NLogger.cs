using NLog;
using NLog.Time;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using System;
using System.Diagnostics;
using LogLevel = OpenApiClientLib.Application.LogLevel;
using ILogger = OpenApiClientLib.Contract.ILogger;

namespace ZenreVex.Utilities
{
    /// <summary>
    /// A class responsible for logging to NLog in the OpenApi
    /// </summary>
    public class NLogger : ILogger
    {
        /// <summary>
        /// Our NLog instance
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Constructor</summary>
        public NLogger()
        {
            // Replaces NLog's process-wide time source, so every construction of this class
            // changes timestamps for all loggers in the process, not only this one.
            TimeSource.Current = new AccurateUtcTimeSource();
        }

        /// <summary>
        /// Converts the Api LogLevel to the NLog supported log levels.
        /// </summary>
        /// <param name="logLevel">The LogLevel in the Api to be converted to NLog loglevel</param>
        /// <returns>A tranlated NLog LogLevel</returns>
        private static NLog.LogLevel GetNLogLevel(LogLevel logLevel)
        {
            // API levels sit one step finer than NLog's: API Debug goes to NLog Trace and Config
            // to NLog Debug, so API debug output appears only when Trace is on. Any unlisted value
            // throws, and that exception escapes every Log overload.
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return NLog.LogLevel.Trace;
                case LogLevel.Debug:
                    return NLog.LogLevel.Trace;
                case LogLevel.Config:
                    return NLog.LogLevel.Debug;
                case LogLevel.Information:
                    return NLog.LogLevel.Info;
                case LogLevel.Warning:
                    return NLog.LogLevel.Warn;
                case LogLevel.Error:
                    return NLog.LogLevel.Error;
                case LogLevel.Fatal:
                    return NLog.LogLevel.Fatal;
                case LogLevel.Off:
                    return NLog.LogLevel.Off;
                default:
                    throw new ArgumentOutOfRangeException(nameof(logLevel), logLevel, "unknown log level");
            }
        }

        /// <summary>
        /// Sends a string to be logged by Nlog
        /// </summary>
        /// <param name="logLevel">The LogLevel by Api</param>
        /// <param name="message">Message to be logged</param>
        public void Log(LogLevel logLevel, string message)
        {
            NLog.LogLevel nLogLevel = GetNLogLevel(logLevel);
            Logger.Log(nLogLevel, message);
        }

        /// <summary>
        /// Sends an object to be logged by Nlog
        /// </summary>
        /// <param name="logLevel">The LogLevel by Api</param>
        /// <param name="value">Object value to be logged</param>
        public void Log(LogLevel logLevel, object value)
        {
            NLog.LogLevel nLogLevel = GetNLogLevel(logLevel);
            Logger.Log(nLogLevel, value);
        }

        /// <summary>
        /// Sends an exception to be logged by NLog
        /// </summary>
        /// <param name="logLevel">The LogLevel from the Api</param>
        /// <param name="exception">Exception to be logged</param>
        public void Log(LogLevel logLevel, Exception exception)
        {
            // The exception's own message becomes the log message; a null exception throws here.
            Log(logLevel, exception.Message, exception);
        }

        /// <summary>
        /// Sends a message plus an exception to be logged by NLog
        /// </summary>
        /// <param name="logLevel">The LogLevel</param>
        /// <param name="message">The message to be logged</param>
        /// <param name="exception">An exception to be logged</param>
        public void Log(LogLevel logLevel, string message, Exception exception)
        {
            NLog.LogLevel nLogLevel = GetNLogLevel(logLevel);
            // In this NLog overload the exception comes before the message.
            Logger.Log(nLogLevel, exception, message);
        }

        /// <summary>
        /// Returns the type of the caller of the method calling this method. If confused - just trust me on that
        /// ;-) Thanks for http://stackoverflow.com/questions/8574907/nlog-how-to-retrieve-or-inject-current-class-name-automatically
        /// </summary>
        /// <returns>Nlog.Logger</returns>
        public static Type GetCurrentClassType()
        {
            // Frame 0 is this method, frame 1 its caller and frame 2 the caller's caller, whose
            // class is wanted. If that frame's method has no declaring type, as with a dynamic
            // method, this method's own class is returned instead.
            var frame = new StackFrame(2, false);
            Type type = frame.GetMethod().DeclaringType;

            if (type == null)
            {
                frame = new StackFrame(0, false);
                type = frame.GetMethod().DeclaringType;
            }

            if (type == null)
            {
                throw new InvalidOperationException("Cannot get DeclaringType of caller to GetCurrentClassLogger()");
            }

            return type;
        }

        /// <summary>
        /// Enables or disables trace level for all rules in the nlog.config
        /// </summary>
        public void EnableDisableTraceForAllRules(bool enableTraceLevel)
        {
            foreach (NLog.Config.LoggingRule rule in LogManager.Configuration.LoggingRules)
            {
                if (enableTraceLevel)
                {
                    rule.EnableLoggingForLevel(NLog.LogLevel.Trace);
                }
                else
                {
                    rule.DisableLoggingForLevel(NLog.LogLevel.Trace);
                }
            }

            // Without this, loggers already created, including the static one above, keep their
            // cached level checks and ignore the changed rules.
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Checks if logging is enabled for the current log level
        /// </summary>
        /// <param name="level">cuurent log level to check logger</param>
        /// <returns></returns>
        public bool IsLoggingEnabledForLevel(LogLevel level)
        {
            var logLevel = GetNLogLevel(level);

            // Because of the level mapping, asking about API Debug reports whether NLog Trace is
            // on.
            return Logger.IsEnabled(logLevel);
        }
    }
}
