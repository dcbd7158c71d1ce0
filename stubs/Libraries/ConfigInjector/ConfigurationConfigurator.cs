// Stand-in for the ConfigInjector library (not served by any registry here): finds every settings class in the
// given assemblies, reads each from appSettings and hands it to the caller's registration callback.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace ConfigInjector.Configuration
{
    public class ConfigurationConfigurator
    {
        private readonly List<Assembly> _assemblies = new List<Assembly>();
        private readonly HashSet<string> _excludedKeys = new HashSet<string>();
        private Action<IConfigurationSetting> _register = setting => { };
        private bool _allowEntriesWithoutSettingsClasses;

        private ConfigurationConfigurator()
        {
        }

        public static ConfigurationConfigurator RegisterConfigurationSettings()
        {
            return new ConfigurationConfigurator();
        }

        public ConfigurationConfigurator FromAssemblies(params Assembly[] assemblies)
        {
            _assemblies.AddRange(assemblies);
            return this;
        }

        public ConfigurationConfigurator RegisterWithContainer(Action<IConfigurationSetting> register)
        {
            _register = register;
            return this;
        }

        public ConfigurationConfigurator AllowConfigurationEntriesThatDoNotHaveSettingsClasses(bool allow)
        {
            _allowEntriesWithoutSettingsClasses = allow;
            return this;
        }

        public ConfigurationConfigurator ExcludeSettingKeys(params string[] keys)
        {
            _excludedKeys.UnionWith(keys);
            return this;
        }

        public void DoYourThing()
        {
            var settingTypes = _assemblies.Distinct()
                .SelectMany(assembly => assembly.GetTypes())
                .Where(SettingsReader.IsSettingType)
                .Where(type => !_excludedKeys.Contains(type.Name))
                .ToArray();

            if (!_allowEntriesWithoutSettingsClasses)
            {
                var known = new HashSet<string>(settingTypes.Select(type => type.Name).Concat(_excludedKeys));
                var unknown = ConfigurationManager.AppSettings.AllKeys.Where(key => !known.Contains(key)).ToArray();
                if (unknown.Any())
                {
                    throw new ConfigurationErrorsException("appSettings entries without settings classes: " + string.Join(", ", unknown));
                }
            }

            foreach (var settingType in settingTypes)
            {
                _register(SettingsReader.Read(settingType));
            }
        }
    }
}
