// Stand-in for TMPro's UI text and the Localization package's settings and string tables.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.Localization
{
    public class LocaleIdentifier : Il2CppObjectBase
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code) => new() { Identifier = new LocaleIdentifier(code), name = code };
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry : Il2CppObjectBase
    {
        public string Value { get; set; }
    }

    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new();
        public StringTableEntry GetEntry(string key) => _entries.TryGetValue(key, out var entry) ? entry : null;
        public StringTableEntry AddEntry(string key, string localized)
        {
            var entry = GetEntry(key) ?? (_entries[key] = new StringTableEntry());
            entry.Value = localized;
            return entry;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    using UnityEngine.Localization.Tables;

    public class LocalizedStringDatabase : Il2CppObjectBase
    {
        private readonly Dictionary<string, StringTable> _tables = new();
        /// <summary>The loaded table of that name, else null.</summary>
        public StringTable GetTable(string tableName) => _tables.TryGetValue(tableName, out var table) ? table : null;
        /// <summary>Loads a table under its name (stand-in for the package's asynchronous loading).</summary>
        public void AddTable(StringTable table) => _tables[table.name] = table;
    }

    public static class LocalizationSettings
    {
        /// <summary>
        /// The locale starts as English here and changes only when set, whereas the package picks
        /// it through its startup locale selectors.
        /// </summary>
        public static Locale SelectedLocale { get; set; } = Locale.CreateLocale("en");
        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }
}
