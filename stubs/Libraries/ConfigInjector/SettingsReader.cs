// Stand-in for the ConfigInjector library (not served by any registry here): reads one settings class from
// appSettings, converting the text to the setting's value type and applying its validation.
using System;
using System.Configuration;
using System.Linq;

namespace ConfigInjector
{
    internal static class SettingsReader
    {
        public static IConfigurationSetting Read(Type settingType)
        {
            var key = settingType.Name;
            var text = ConfigurationManager.AppSettings[key];
            if (text == null)
            {
                throw new ConfigurationErrorsException($"No appSettings entry for the setting {key}.");
            }

            var setting = (IConfigurationSetting)Activator.CreateInstance(settingType);
            setting.SetValue(Convert(text, ValueType(settingType)));

            var errors = setting.Validate().ToArray();
            if (errors.Any())
            {
                throw new ConfigurationErrorsException($"The setting {key} is invalid: {string.Join(" ", errors)}");
            }

            return setting;
        }

        public static bool IsSettingType(Type type)
        {
            return !type.IsAbstract && ValueType(type) != null;
        }

        private static Type ValueType(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(ConfigurationSetting<>))
                {
                    return current.GetGenericArguments()[0];
                }
            }

            return null;
        }

        private static object Convert(string text, Type valueType)
        {
            if (valueType == typeof(string)) return text;
            if (valueType == typeof(Uri)) return new Uri(text, UriKind.Absolute);
            if (valueType.IsEnum) return Enum.Parse(valueType, text, true);
            return System.Convert.ChangeType(text, valueType, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace ConfigInjector.QuickAndDirty
{
    public static class DefaultSettingsReader
    {
        public static T Get<T>() where T : IConfigurationSetting
        {
            return (T)SettingsReader.Read(typeof(T));
        }
    }
}
