// Stand-in for BepInEx.Configuration: a config file of [Section] / Key = Value lines that loads the
// stored values, binds entries with defaults, clamps to an acceptable range and saves on change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Unlike BepInEx, whose range constructor throws when the minimum is not below the
        /// maximum, this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
        public abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Description = description ?? new ConfigDescription("");
            Default = defaultValue;
            _value = Clamped(defaultValue);
        }

        public T Default { get; }
        public override object DefaultValue => Default;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }

        public override object BoxedValue => Value;

        internal void Load(T stored) => _value = Clamped(stored);

        private T Clamped(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet; kept and saved back.</summary>
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Unlike BepInEx, which gives a reloaded value to an entry already bound under that key,
        /// this stub files every value as unclaimed. Bound entries keep their current value, and
        /// Save writes the bound value rather than the reloaded one.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            if (_orphans.TryGetValue((section, key), out string stored))
            {
                _orphans.Remove((section, key));
                if (TryRead(stored, out T value)) entry.Load(value);
            }
            _entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var keys = _entries.Keys.Concat(_orphans.Keys).Distinct().OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            string section = null;
            foreach (var k in keys)
            {
                if (k.Item1 != section)
                {
                    section = k.Item1;
                    sb.Append('[').Append(section).Append("]\n\n");
                }
                if (_entries.TryGetValue(k, out ConfigEntryBase e))
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(k.Item2).Append(" = ").Append(Write(e.BoxedValue)).Append("\n\n");
                }
                else sb.Append(k.Item2).Append(" = ").Append(_orphans[k]).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        private static bool TryRead<T>(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
                else if (typeof(T) == typeof(bool)) value = (T)(object)bool.Parse(text);
                else if (typeof(T) == typeof(string)) value = (T)(object)text;
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
