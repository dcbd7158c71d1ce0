/*
 * Maps free-text level names to Serilog LogEventLevel values, accepting the bare name, a short
 * form or an enum-style "LogEventLevel." prefix.
 */
using Serilog.Events;

namespace CalroLia.Helpers
{
    public static class LogLevelHelper
    {
        public static LogEventLevel GetClosestLogEventLevelMatch(string value)
        {
            // https://serilog.net/about/faq/
            
            if (string.IsNullOrWhiteSpace(value))
            {
                return LogEventLevel.Information; // Safest bet! Default
            }
            
            // Matching is done on the lower-cased text, so "WARN" and "LogEventLevel.Warning" both
            // give Warning. Anything unlisted, such as "trace", falls through to Information, the
            // same result as empty or whitespace input.
            switch (value.ToLower())
            {
                case "verbose":
                case "logeventlevel.verbose":
                    return LogEventLevel.Verbose;
                case "debug":
                case "logeventlevel.debug":
                    return LogEventLevel.Debug;
                case "information":
                case "info":
                case "logeventlevel.info":
                case "logeventlevel.information":
                    return LogEventLevel.Information;
                case "warning":
                case "warn":
                case "logeventlevel.warn":
                case "logeventlevel.warning":
                    return LogEventLevel.Warning;
                case "error":
                case "err":
                case "logeventlevel.error":
                case "logeventlevel.err":
                    return LogEventLevel.Error;
                case "fatal":
                case "logeventlevel.fatal":
                    return LogEventLevel.Fatal;
            }

            // Default, safest option.
            return LogEventLevel.Information;
        }
    }
}
