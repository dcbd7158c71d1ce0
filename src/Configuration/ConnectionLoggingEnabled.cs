/*
 * ConfigInjector boolean setting, looked up by this class name.
 */
using System.Configuration;
using ConfigInjector;
using CalroLia.Configuration.Providers;

namespace CalroLia.Configuration
{
    public class ConnectionLoggingEnabled : ConfigurationSetting<bool> {}
}
