// Stand-in for BepInEx 6 (BepInEx.Core and BepInEx.Unity.IL2CPP): the plug-in attribute, BasePlugin
// with Log and Config, a ConfigFile kept as a .cfg file, a log source that writes to the console and
// a log file, and the folder paths. Written from the plug-in's calls; only what it uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>The folders BepInEx works in. The host (the example program, a test) sets the root.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string LogPath => Path.Combine(BepInExRootPath, "LogOutput.log");
        public static void SetRoot(string root) => BepInExRootPath = Path.GetFullPath(root);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>Base of a plug-in: the host creates it, then calls Load once.</summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings in an ini-like file: "[Section]" lines, then "Key = Value" lines.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> _saved = new();
        readonly List<(string Section, string Key, string Description, Func<string> Text)> _bound = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The entry's value comes from the file when it holds a readable one, else the default;
        /// the file is written again with every bound entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (_saved.TryGetValue((section, key), out var text))
            {
                try { entry.SetQuiet((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { }
            }
            _bound.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            string section = null;
            foreach (var b in _bound)
            {
                if (b.Section != section) { if (section != null) lines.Add(""); lines.Add("[" + b.Section + "]"); section = b.Section; }
                lines.Add("## " + b.Description);
                lines.Add(b.Key + " = " + b.Text());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        internal void SetQuiet(T value) => _value = value;
        public T Value { get => _value; set { _value = value; _file.Save(); } }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level: Source] message" lines to the console and to the log file.</summary>
    public class ManualLogSource
    {
        static readonly object Gate = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogPath));
                    File.AppendAllText(Paths.LogPath, line + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
