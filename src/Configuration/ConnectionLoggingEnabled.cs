using System.Configuration;
using ConfigInjector;
using CalroLia.Configuration.Providers;
using CalroLia.Features.Logging;

namespace CalroLia.Configuration
{
    /// <summary>
    /// Switch read from configuration that turns connection logging on or off.
    /// </summary>
    public class ConnectionLoggingEnabled : ConfigurationSetting<bool> {}
}
