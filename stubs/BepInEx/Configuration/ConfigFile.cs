// Stand-in for the mod loader: a plug-in's config file (sections of "Key = value" lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// On construction reads the values already in the file. Bind returns an entry whose value
    /// comes from the file when present (clamped), else the default, and saves the file. Every
    /// bound entry is written under its [Section] with its description, type, default and
    /// acceptable range; values in the file that nothing bound are kept as they are.
    /// </summary>
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Config");
        private readonly object _lock = new object();
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();
        private readonly Dictionary<(string Section, string Key), string> _fromFile = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), setting an entry's Value saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Unlike BepInEx, this stub does not check that T is a type its converter supports, so an
        /// unsupported type still binds and is written with ToString.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("The section must not be empty", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("The key must not be empty", nameof(key));
            configDescription ??= new ConfigDescription("");
            if (configDescription.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException($"The acceptable values are for {configDescription.AcceptableValues.ValueType.Name}, not {typeof(T).Name}");

            lock (_lock)
            {
                var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (existing != null)
                {
                    if (existing is ConfigEntry<T> same) return same;
                    // Here rebinding a key with another type throws InvalidOperationException.
                    // BepInEx instead casts the stored entry, which fails with
                    // InvalidCastException.
                    throw new InvalidOperationException($"[{section}] {key} is already bound as {existing.SettingType.Name}");
                }

                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                if (_fromFile.TryGetValue((section, key), out string text))
                {
                    if (TryParse(text, out T parsed)) entry.Load(parsed);
                    else Log.LogWarning($"{Path.GetFileName(ConfigFilePath)}: [{section}] {key} = \"{text}\" is not a valid {typeof(T).Name}; using the default");
                }
                _entries.Add(entry);
                // This stub always saves after binding. BepInEx saves here only when
                // SaveOnConfigSet is true.
                Save();
                return entry;
            }
        }

        /// <summary>Writes every bound entry (and every unbound value read from the file).</summary>
        public void Save()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                var sections = _entries.Select(e => e.Section).Concat(_fromFile.Keys.Select(k => k.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                    foreach (var e in _entries.Where(e => e.Section == section))
                    {
                        foreach (var line in e.Description.Description.Replace("\r\n", "\n").Split('\n'))
                            if (line.Trim().Length > 0) sb.Append("## ").AppendLine(line.TrimEnd());
                        sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                        sb.AppendLine(("# Default value: " + e.DefaultText).TrimEnd());
                        if (e.Description.AcceptableValues != null)
                            sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        sb.AppendLine((e.Key + " = " + e.ValueText).TrimEnd()).AppendLine();
                    }
                    foreach (var kv in _fromFile.Where(kv => kv.Key.Section == section
                                 && !_entries.Any(e => e.Section == section && e.Key == kv.Key.Key)))
                        sb.AppendLine((kv.Key.Key + " = " + kv.Value).TrimEnd()).AppendLine();
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal static string ToText<T>(T value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            var type = typeof(T);
            try
            {
                object parsed;
                if (type == typeof(string)) parsed = text;
                else if (type.IsEnum) parsed = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) parsed = bool.Parse(text);
                else parsed = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }
    }
}
