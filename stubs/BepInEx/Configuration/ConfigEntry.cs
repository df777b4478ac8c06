// Stand-in for the mod loader: one bound setting of a config file.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    /// <summary>What the config file needs to write an entry of any type.</summary>
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        ConfigDescription Description { get; }
        Type SettingType { get; }
        string DefaultText { get; }
        string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private readonly ConfigDescription _description;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            _section = section;
            _key = key;
            _description = description;
            _default = defaultValue;
            _value = ClampValue(defaultValue);
        }

        /// <summary>The value; a set is clamped through the acceptable values and saves the file
        /// while ConfigFile.SaveOnConfigSet is true.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var v = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }

        /// <summary>Sets the value read from the file, clamped, without saving.</summary>
        internal void Load(T value) => _value = ClampValue(value);

        private T ClampValue(T value)
        {
            var limit = _description.AcceptableValues;
            return limit == null || value == null ? value : (T)limit.Clamp(value);
        }

        string IConfigEntry.Section => _section;
        string IConfigEntry.Key => _key;
        ConfigDescription IConfigEntry.Description => _description;
        Type IConfigEntry.SettingType => typeof(T);
        string IConfigEntry.DefaultText => ConfigFile.ToText(_default);
        string IConfigEntry.ValueText => ConfigFile.ToText(_value);
    }
}
