/*
 * ConfigInjector setting parsed into a System.Uri.
 */
using System.Configuration;
using System;
using ConfigInjector;
using CalroLia.Configuration.Providers;

namespace CalroLia.Configuration
{
    public class GalsaLiaOnlineApiUri : ConfigurationSetting<Uri> {}
}
