/*
 * Implements ILogger with every method doing nothing and IsLoggingEnabledForLevel always false, so
 * code that checks the level first skips building its messages.
 */
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using System;

namespace ZenreVex.Tests
{
    /// <summary>
    /// A logger for the library tests: keeps nothing.
    /// </summary>
    public class TestLogger : ILogger
    {
        public void Log(LogLevel logLevel, string message) { }
        public void Log(LogLevel logLevel, object value) { }
        public void Log(LogLevel logLevel, Exception exception) { }
        public void Log(LogLevel logLevel, string message, Exception exception) { }
        public void EnableDisableTraceForAllRules(bool enableTraceLevel) { }
        public bool IsLoggingEnabledForLevel(LogLevel level) => false;
    }
}
