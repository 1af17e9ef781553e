// Stand-in for the BepInEx loader (its IL2CPP plug-in base, config files and logging), which cannot
// be had here. Only the members that the plug-in uses; the host creates the plug-in and calls Load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>
        /// Gives the plug-in a log under its name and the config file
        /// BepInEx/config/&lt;GUID&gt;.cfg under the working directory.
        /// </summary>
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to the console with its level and the source's name.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}: {_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    /// <summary>
    /// A file of [section] headers and "key = value" lines. Bind takes the stored value where the
    /// file has one that reads as T, else the default, and writes the file anew with every bound
    /// entry, each under its description as a comment.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _stored = new();
        private readonly List<(string Section, Func<string> Write)> _bound = new();

        public ConfigFile(string path)
        {
            _path = Path.GetFullPath(path);
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    _stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _stored.TryGetValue((section, key), out string text) && TryRead(text, out T read)
                ? read
                : defaultValue;
            var entry = new ConfigEntry<T>(value);
            _bound.Add((section, () => $"# {description}\n{key} = {Format(entry.Value)}\n"));
            Save();
            return entry;
        }

        private static bool TryRead<T>(string text, out T value)
        {
            object read = null;
            if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool flag)) read = flag;
            else if (typeof(T) == typeof(float) &&
                     float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                read = number;
            else if (typeof(T) == typeof(string)) read = text;
            value = read is T typed ? typed : default;
            return read != null;
        }

        private static string Format(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        private void Save()
        {
            StringBuilder text = new();
            List<string> sections = new();
            foreach (var entry in _bound)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in _bound)
                {
                    if (entry.Section == section) text.Append(entry.Write()).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}
