/*
 * Maps a log level name to the matching log4net Level, case-insensitively. Seventeen names are
 * recognised, and any other name throws.
 */
using log4net.Core;
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Utils
{
    public class LoggingEventLevel
    {
        public static Level GetLevelByName(string levelName)
        {
            // A null name throws NullReferenceException before any matching. "warn" and "Warn"
            // both become "WARN" and map to Level.Warn.
            switch (levelName.ToUpperInvariant())
            {
                case "ALERT":
                    return Level.Alert;
                case "ALL":
                    return Level.All;
                case "CRITICAL":
                    return Level.Critical;
                case "DEBUG":
                    return Level.Debug;
                case "EMERGENCY":
                    return Level.Emergency;
                case "ERROR":
                    return Level.Error;
                case "FATAL":
                    return Level.Fatal;
                case "FINE":
                    return Level.Fine;
                case "FINER":
                    return Level.Finer;
                case "FINEST":
                    return Level.Finest;
                case "INFO":
                    return Level.Info;
                case "NOTICE":
                    return Level.Notice;
                case "OFF":
                    return Level.Off;
                case "SEVERE":
                    return Level.Severe;
                case "TRACE":
                    return Level.Trace;
                case "VERBOSE":
                    return Level.Verbose;
                case "WARN":
                    return Level.Warn;
            }

            // Misspelled names such as "WARNING" end here with a plain Exception whose message
            // omits the name given.
            throw new Exception("Invalid logging level specified");
        }
    }
}
