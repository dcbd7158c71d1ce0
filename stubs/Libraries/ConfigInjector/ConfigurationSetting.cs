// Stand-in for the ConfigInjector library (not served by any registry here): the members this program calls.
using System.Collections.Generic;
using System.Linq;

namespace ConfigInjector
{
    /// <summary>
    /// A settings class whose value comes from the appSettings entry named after the class.
    /// </summary>
    public interface IConfigurationSetting
    {
        void SetValue(object value);
        IEnumerable<string> Validate();
    }

    public abstract class ConfigurationSetting<T> : IConfigurationSetting
    {
        public T Value { get; set; }

        protected virtual IEnumerable<string> ValidationErrors(T value)
        {
            return Enumerable.Empty<string>();
        }

        void IConfigurationSetting.SetValue(object value)
        {
            Value = (T)value;
        }

        IEnumerable<string> IConfigurationSetting.Validate()
        {
            return ValidationErrors(Value);
        }

        public static implicit operator T(ConfigurationSetting<T> setting)
        {
            return setting.Value;
        }

        public override string ToString()
        {
            return Value?.ToString();
        }
    }
}
