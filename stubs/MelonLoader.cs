// Stand-in for MelonLoader: MelonMod and its lifecycle, the MelonInfo/MelonGame attributes, MelonLogger
// (to the console), MelonPreferences (kept in <UserData>/MelonPreferences.cfg as [Category] / Key = value)
// and MelonEnvironment (the game folders, all under MelonEnvironment.Root, which the host sets).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MelonLoader.Utils;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }

        public string Developer { get; }
        public string Name { get; }
    }

    /// <summary>The host creates the mod, applies HarmonyInstance.PatchAll and calls the lifecycle methods.</summary>
    public abstract class MelonMod
    {
        private HarmonyLib.Harmony _harmony;

        protected MelonMod()
        {
            Info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (Info != null) MelonLogger.Tag = Info.Name;
        }

        public MelonInfoAttribute Info { get; }
        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(Info?.Name ?? GetType().Assembly.GetName().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        internal static string Tag;

        /// <summary>
        /// Writes only to the console, prefixed with the mod name from MelonInfo; MelonLoader
        /// itself also timestamps each line and copies it to its log file.
        /// </summary>
        private static void Write(string level, string txt) => Console.WriteLine((Tag == null ? "" : "[" + Tag + "] ") + level + txt);

        public static void Msg(string txt) => Write("", txt);
        public static void Warning(string txt) => Write("[WARNING] ", txt);
        public static void Error(string txt) => Write("[ERROR] ", txt);
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new();
        private static Dictionary<(string, string), string> _file;
        private static string _filePath;

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            lock (_categories)
            {
                var c = GetCategory(identifier);
                if (c == null) _categories.Add(c = new MelonPreferences_Category(identifier, displayName));
                return c;
            }
        }

        public static MelonPreferences_Category GetCategory(string identifier)
        {
            lock (_categories) return _categories.FirstOrDefault(c => c.Identifier == identifier);
        }

        /// <summary>Re-reads the file into every entry it names.</summary>
        public static void Load()
        {
            lock (_categories)
            {
                _file = null;
                foreach (var c in _categories)
                    foreach (var e in c.Entries)
                        if (Stored(c.Identifier, e.Identifier) is string raw) e.Parse(raw);
            }
        }

        public static void Save()
        {
            var sb = new StringBuilder();
            lock (_categories)
                foreach (var c in _categories)
                {
                    sb.Append('[').Append(c.Identifier).Append("]\n");
                    foreach (var e in c.Entries) sb.Append(e.Identifier).Append(" = ").Append(e.Text).Append('\n');
                    sb.Append('\n');
                }
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>The file's raw value for a key, read on first use (and again after Load).</summary>
        internal static string Stored(string category, string key)
        {
            lock (_categories)
            {
                if (_file == null || _filePath != FilePath) Read();
                return _file.TryGetValue((category, key), out var v) ? v : null;
            }
        }

        /// <summary>
        /// Reads a flat [Category] / Key = value layout line by line and keeps every value as raw
        /// text, unlike MelonLoader, which parses the whole file as TOML.
        /// </summary>
        private static void Read()
        {
            _filePath = FilePath;
            _file = new();
            if (!File.Exists(_filePath)) return;
            string cat = "";
            foreach (var l in File.ReadAllLines(_filePath))
            {
                var line = l.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) cat = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) _file[(cat, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName ?? identifier;
        }

        public string Identifier { get; }
        public string DisplayName { get; }

        /// <summary>An entry already made under this identifier is handed back; a new one takes the file's value.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            lock (Entries)
            {
                if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> old) return old;
                var entry = new MelonPreferences_Entry<T>(identifier, default_value, display_name, description);
                if (MelonPreferences.Stored(Identifier, identifier) is string raw) entry.Parse(raw);
                Entries.Add(entry);
                return entry;
            }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }

        internal abstract string Text { get; }
        internal abstract void Parse(string raw);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue, string displayName, string description)
        {
            Identifier = identifier;
            DisplayName = displayName ?? identifier;
            Description = description;
            DefaultValue = Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        /// <summary>
        /// Values that are none of string, bool or IFormattable are saved as an empty quoted string
        /// here, whereas MelonLoader serialises such types through its TOML mapping.
        /// </summary>
        internal override string Text => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => "\"\"",
        };

        internal override void Parse(string raw)
        {
            try
            {
                if (typeof(T) == typeof(string))
                    Value = (T)(object)(raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"' ? Regex.Unescape(raw.Substring(1, raw.Length - 2)) : raw);
                else
                    Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException) { }
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>The game's folders, under Root (the host sets it; default ./JumpSpace). Each is made when asked for.</summary>
    public static class MelonEnvironment
    {
        public static string Root { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "JumpSpace");

        public static string GameRootDirectory => Dir("");
        public static string UserDataDirectory => Dir("UserData");
        public static string ModsDirectory => Dir("Mods");

        private static string Dir(string name)
        {
            var d = Path.Combine(Root, name);
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
