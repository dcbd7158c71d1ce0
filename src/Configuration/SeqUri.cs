/*
 * ConfigInjector setting held as a plain string, not a Uri.
 */
using System.Configuration;
using ConfigInjector;

namespace CalroLia.Configuration
{
    public class SeqUri : ConfigurationSetting<string>
    {
    }
}
