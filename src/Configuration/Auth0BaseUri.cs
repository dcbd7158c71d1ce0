/*
 * ConfigInjector setting held as a plain string, not a Uri.
 */
using System.Configuration;
using ConfigInjector;
using CalroLia.Configuration.Providers;

namespace CalroLia.Configuration
{
    public class Auth0BaseUri : ConfigurationSetting<string>
    {
    }
}
