namespace OpenApiClientLib.Application
{
    /// <summary>
    /// Log levels of the three parts. The other names stand for the level of the same value, so a
    /// logger that maps the first eight maps them all.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Config,
        Information,
        Warning,
        Error,
        Fatal,
        Off,
        Verbose = Trace,
        Info = Information,
        Notice = Information,
        Warn = Warning,
        Exception = Error,
        Critical = Fatal
    }
}
