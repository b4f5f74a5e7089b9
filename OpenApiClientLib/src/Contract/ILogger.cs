using OpenApiClientLib.Application;
using System;

namespace OpenApiClientLib.Contract
{
    /// <summary>
    /// The logger every part writes to; the add-in gives its NLog one.
    /// </summary>
    public interface ILogger
    {
        void Log(LogLevel logLevel, string message);
        void Log(LogLevel logLevel, object value);
        void Log(LogLevel logLevel, Exception exception);
        void Log(LogLevel logLevel, string message, Exception exception);
        void EnableDisableTraceForAllRules(bool enableTraceLevel);
        bool IsLoggingEnabledForLevel(LogLevel level);
    }
}
