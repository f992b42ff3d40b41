// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class and its
// config file, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BepInEx
{
    /// <summary>
    /// Unlike BepInEx, setting Value here writes nothing, and Bind never saves either: the file
    /// changes only when Save is called, while BepInEx saves on each Bind and value change by
    /// default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>The plug-in's settings, in BepInEx/config/&lt;guid&gt;.cfg under the current folder.</summary>
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", guid + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        public override string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    fileValues[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Takes the value that the file holds for this section and key, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (fileValues.TryGetValue(section + "/" + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // A second Bind of the same section and key adds a second entry, so Save writes the
            // key twice; BepInEx instead returns the entry already bound.
            entries.Add(entry);
            return entry;
        }

        /// <summary>Writes every bound entry under its [section], its description as a comment above it.</summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (string section in new SortedSet<string>(entries.ConvertAll(e => e.Section)))
            {
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase entry in entries.FindAll(e => e.Section == section))
                    lines.AddRange(new[] { "", "# " + entry.Description, entry.Key + " = " + entry.Text });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
