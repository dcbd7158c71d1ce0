/*
 * ConfigInjector setting parsed into a System.Uri.
 */
using System;
using ConfigInjector;

namespace CalroLia.Configuration
{
    public class FileServiceBaseUrl : ConfigurationSetting<Uri> {}
}
