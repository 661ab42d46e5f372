// Stand-in for the mod loader MelonLoader: the mod base class, its logger, the assembly's info
// attribute and preferences that really save to and load from UserData/MelonPreferences.cfg.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : System.Attribute
    {
        /// <summary>
        /// Only the mod's type and name are kept here; the version, author and download link are
        /// accepted but dropped, whereas MelonLoader's attribute keeps them as properties.
        /// </summary>
        public MelonInfoAttribute(System.Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }

        public System.Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            var info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            LoggerInstance = new MelonLogger.Instance(info?.Name ?? GetType().Name);
        }

        public MelonLogger.Instance LoggerInstance { get; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }

        /// <summary>
        /// Loads a mod as the loader does: creates the class that the assembly's MelonInfo names,
        /// then initializes it.
        /// </summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)System.Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string text) { System.Console.WriteLine($"[{_name}] {text}"); }
            public void Warning(string text) { System.Console.WriteLine($"[{_name}] [Warning] {text}"); }
            public void Error(string text) { System.Console.WriteLine($"[{_name}] [Error] {text}"); }
        }
    }

    public static class MelonPreferences
    {
        public static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        /// <summary>
        /// A category made again under the same name replaces the old one and reads the file
        /// afresh, as after a restart.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            // Unlike MelonLoader, which hands back the category already made under an identifier,
            // this always builds a new one; only the file's saved table is carried over.
            TomlTable saved = null;
            if (File.Exists(FilePath))
            {
                var doc = TomlParser.ParseFile(FilePath);
                if (doc.ContainsKey(identifier)) saved = doc.GetSubTable(identifier);
            }
            return Categories[identifier] = new MelonPreferences_Category(saved);
        }

        public static void Save()
        {
            var doc = TomlDocument.CreateEmpty();
            foreach (var category in Categories)
            {
                var table = new TomlTable();
                foreach (var entry in category.Value.Entries)
                {
                    table.PutValue(entry.Identifier, TomletMain.ValueFrom(entry.BoxedValue.GetType(), entry.BoxedValue));
                }
                doc.PutValue(category.Key, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _saved;
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(TomlTable saved)
        {
            _saved = saved;
        }

        /// <summary>
        /// Takes the saved value where the file holds one for this identifier.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string description = null)
        {
            // The description is ignored here, while MelonLoader writes it into the file as a
            // comment above the entry.
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = defaultValue };
            if (_saved != null && _saved.TryGetValue(identifier, out var value))
            {
                entry.Value = TomletMain.To<T>(value);
            }
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract object BoxedValue { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }
}
