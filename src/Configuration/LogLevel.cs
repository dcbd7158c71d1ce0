using CalroLia.Helpers;
using Serilog.Events;

namespace CalroLia.Configuration
{
    /// <summary>
    /// Log level for the Seq sink, held as free text and mapped to the nearest Serilog level.
    /// </summary>
    public class SeqLogLevel : ConfigInjector.ConfigurationSetting<string>
    {
        /// <summary>
        /// Gets the closest <see cref="LogEventLevel"/> based on user's set value
        /// Defaults to <see cref="LogEventLevel.Information"/> if no match found
        /// </summary>
        /// <returns><see cref="LogEventLevel"/></returns>
        public LogEventLevel GetAsLogEventLevel()
        {
            return LogLevelHelper.GetClosestLogEventLevelMatch(Value);
        }
    }
    /// <summary>
    /// Log level for general logging, held as free text and mapped the same way as SeqLogLevel.
    /// </summary>
    public class LogLevel : ConfigInjector.ConfigurationSetting<string>
    {
        /// <summary>
        /// Gets the closest <see cref="LogEventLevel"/> based on user's set value
        /// Defaults to <see cref="LogEventLevel.Information"/> if no match found
        /// </summary>
        /// <returns><see cref="LogEventLevel"/></returns>
        public LogEventLevel GetAsLogEventLevel()
        {
            return LogLevelHelper.GetClosestLogEventLevelMatch(Value);
        }
    }
}
