// Stand-in for Unity's Localization: locales, string tables per locale and the string database
// that looks an entry up in the table of a given locale.
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public class Locale : ScriptableObject
    {
        public Locale(string code) { Identifier = new LocaleIdentifier(code); name = code; }
        public LocaleIdentifier Identifier { get; }
    }

    public class LocalizedString
    {
        public LocalizedString(string table, string entry)
        {
            TableReference = new Tables.TableReference(table);
            TableEntryReference = new Tables.TableEntryReference(entry);
        }

        public Tables.TableReference TableReference { get; }
        public Tables.TableEntryReference TableEntryReference { get; }
        public bool IsEmpty => string.IsNullOrEmpty(TableReference.TableCollectionName) || string.IsNullOrEmpty(TableEntryReference.Key);
        public string GetLocalizedString() =>
            Settings.LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference, null);
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public TableReference(string name) { TableCollectionName = name; }
        public string TableCollectionName { get; }
    }

    public struct TableEntryReference
    {
        public TableEntryReference(string key) { Key = key; }
        public string Key { get; }
    }

    public class StringTable
    {
        internal readonly Dictionary<string, string> Entries = new Dictionary<string, string>();
        public StringTable(Locale locale, string collection) { Locale = locale; TableCollectionName = collection; }
        public Locale Locale { get; }
        public string TableCollectionName { get; }
        public void AddEntry(string key, string text) => Entries[key] = text;
    }
}

namespace UnityEngine.Localization.Settings
{
    using UnityEngine.Localization.Tables;

    public enum FallbackBehavior { UseProjectSettings, DontUseFallback, UseFallback }

    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public class LocalizedStringDatabase
    {
        private readonly List<StringTable> _tables = new List<StringTable>();

        /// <summary>Stand-in API: the game's tables, as its build would load them.</summary>
        public void AddTable(StringTable table) => _tables.Add(table);

        /// <summary>
        /// fallback is ignored here: only the given locale, or the selected one when locale is
        /// null, is searched, whereas Unity can go on to the locale's fallback locales before
        /// reporting a missing entry.
        /// </summary>
        public string GetLocalizedString(TableReference table, TableEntryReference entry, Locale locale,
            FallbackBehavior fallback = FallbackBehavior.UseProjectSettings)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            foreach (StringTable t in _tables)
                if (t.Locale == locale && t.TableCollectionName == table.TableCollectionName
                    && t.Entries.TryGetValue(entry.Key, out string text))
                    return text;
            return "No translation found for '" + entry.Key + "' in " + table.TableCollectionName;
        }
    }

    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static Locale SelectedLocale { get; set; }
    }
}
