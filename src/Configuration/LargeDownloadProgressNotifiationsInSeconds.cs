/*
 * ConfigInjector integer setting, looked up by this class name.
 */
using System.Configuration;
using ConfigInjector;

namespace CalroLia.Configuration
{
    public class LargeDownloadProgressNotifiationsInSeconds : ConfigurationSetting<int>
    {
    }
}
