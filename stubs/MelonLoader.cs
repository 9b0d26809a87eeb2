// Stand-in for MelonLoader: MelonMod and its callbacks, MelonLogger.Instance, MelonInfoAttribute,
// and MelonPreferences with its categories and entries, which read UserData/MelonPreferences.cfg
// (under the current folder) when entries are created and write it back on Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Only the bracketed name and the text are written. MelonLoader also adds a timestamp
            /// and writes the line to its log file.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{_name}] [WARNING] {txt}");
        }
    }

    public static class MelonPreferences
    {
        internal const string FilePath = "UserData/MelonPreferences.cfg";
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<string, Dictionary<string, string>> s_saved;

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var cat = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (cat == null) Categories.Add(cat = new MelonPreferences_Category(identifier, display_name ?? identifier));
            return cat;
        }

        /// <summary>The value saved for an entry, or null: the file is read on first use.</summary>
        internal static string Saved(string category, string key)
        {
            if (s_saved == null)
            {
                s_saved = new Dictionary<string, Dictionary<string, string>>();
                if (File.Exists(FilePath))
                {
                    Dictionary<string, string> cur = null;
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            s_saved[line.Substring(1, line.Length - 2).Trim()] = cur = new Dictionary<string, string>();
                            continue;
                        }
                        // Only [section] headers and key = value lines are read, and the text
                        // after = is kept raw. MelonLoader's file is TOML, so a quoted string
                        // keeps its quotes here and an array keeps its brackets.
                        int eq = line.IndexOf('=');
                        if (cur != null && eq > 0) cur[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            return s_saved.TryGetValue(category, out var c) && c.TryGetValue(key, out string v) ? v : null;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using var w = new StreamWriter(FilePath);
            foreach (var cat in Categories)
            {
                w.WriteLine($"[{cat.Identifier}]");
                // Values are written bare. MelonLoader writes string values quoted, as TOML
                // requires.
                foreach (var e in cat.Entries) w.WriteLine($"{e.Identifier} = {e.ValueText}");
                w.WriteLine();
            }
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string id, string name) { Identifier = id; DisplayName = name; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false)
        {
            var e = new MelonPreferences_Entry<T>
            {
                Identifier = identifier, DisplayName = display_name, Description = description, IsHidden = is_hidden,
                DefaultValue = default_value, Value = default_value
            };
            string saved = MelonPreferences.Saved(Identifier, identifier);
            if (saved != null) e.ValueText = saved;
            Entries.Add(e);
            return e;
        }

        internal MelonPreferences_Entry GetEntry(string identifier) => Entries.FirstOrDefault(e => e.Identifier == identifier);
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public bool IsHidden { get; internal set; }
        /// <summary>The value as the file holds it; setting it parses the text.</summary>
        internal abstract string ValueText { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }

        internal override string ValueText
        {
            get => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
