using ConfigInjector;

namespace CalroLia.Configuration
{
    /// <summary>
    /// Excluded from the registered settings by ConfigurationSettingsModule.
    /// </summary>
    public class ServiceBusConnectionString : ConfigurationSetting<string>
    {
    }
}
