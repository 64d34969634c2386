/*
 * Sends the library's developer log lines to one log4net logger named NoahWebIntegration. The
 * formatted variant prefixes each line with the given method name and routes it to the log4net
 * level that matches the LogLevels value.
 */
using System;
using log4net;

namespace log4net
{
    /// <summary>
    /// The library's own logger, reached as l.log.
    /// </summary>
    public static class l
    {
        public static readonly ILog log = LogManager.GetLogger("NoahWebIntegration");
    }
}

namespace NoahWebIntegration
{
    /// <summary>
    /// Levels for LogWrapper.LogAsDevFormatted.
    /// </summary>
    public enum LogLevels
    {
        logDEBUG,
        logINFO,
        logWARN,
        logERROR,
        logFATAL
    }

    /// <summary>
    /// Developer log lines, written as "method: text" to the library's logger.
    /// </summary>
    public static class LogWrapper
    {
        public static void LogAsDevInfo(string text)
        {
            l.log.Info(text);
        }

        public static void LogAsDevDebug(string text)
        {
            l.log.Debug(text);
        }

        public static void LogAsDevDebugFormatted(string method, string format, params object[] args)
        {
            LogAsDevFormatted(LogLevels.logDEBUG, method, format, args);
        }

        public static void LogAsDevFormatted(LogLevels level, string method, string format, params object[] args)
        {
            // When debug logging is off, debug lines stop here, so string.Format and its arguments
            // are never evaluated; lines at every other level are always formatted.
            if (level == LogLevels.logDEBUG && !l.log.IsDebugEnabled)
                return;
            // For method "Load", format "{0} rows" and args {3}, text is "Load: 3 rows".
            string text = method + ": " + string.Format(format, args);
            switch (level)
            {
                case LogLevels.logDEBUG: l.log.Debug(text); break;
                case LogLevels.logINFO: l.log.Info(text); break;
                case LogLevels.logWARN: l.log.Warn(text); break;
                case LogLevels.logERROR: l.log.Error(text); break;
                // logFATAL and any value outside the enum land here.
                default: l.log.Fatal(text); break;
            }
        }

        public static void LogAsDevError(Exception e, string text = null)
        {
            // Without text, the exception's message is used; if both text and e are null, reading
            // e.Message throws NullReferenceException.
            l.log.Error(text ?? e.Message, e);
        }
    }
}
