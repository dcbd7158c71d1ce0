/*
 * ConfigInjector setting parsed into a ConnectionProtocol value from the SignalR feature.
 */
using System.Configuration;
using ConfigInjector;
using CalroLia.Configuration.Providers;
using CalroLia.Features.SignalR;

namespace CalroLia.Configuration
{
    public class ConnectionProtocolType : ConfigurationSetting<ConnectionProtocol> {}
}
