/*
 * Game text per language is loaded once from embedded JSON resources into a static table of
 * language code to key to text. Setting Language picks the active table and its formatting
 * culture, and falls back to English for a code with no locale. Lookups try the active language,
 * then English, then the key itself, and an empty entry counts as missing. Languages lists the
 * loaded codes in menu order.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Terrain.Core;

public static class Localization
{
    public const string SourceLanguage = "en";

    // Static languages in menu order: the languages with the widest reach
    // first, then the rest alphabetically by code. New locales fall in by
    // that rule without editing this list.
    static readonly string[] PreferredOrder = ["en", "de", "uk", "ru", "pt", "pl", "fr", "zh"];

    /// <summary>
    /// This is declared before Languages because static initializers run in textual order and
    /// Languages reads this table.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Locales = LoadLocales();
    static string _language = SourceLanguage;

    /// <summary>
    /// Codes in PreferredOrder sort by their position in it. Any other loaded code gets
    /// PreferredOrder.Length and sorts after them by ordinal code, so with locales en, de and es
    /// loaded, es comes last.
    /// </summary>
    public static IReadOnlyList<string> Languages { get; } = Locales.Keys
        .OrderBy(code => Array.IndexOf(PreferredOrder, code) is >= 0 and var index ? index : PreferredOrder.Length)
        .ThenBy(code => code, StringComparer.Ordinal)
        .ToList();

    public static string Language
    {
        get => _language;
        set
        {
            // A code with no locale selects English instead of throwing, and Culture follows the
            // chosen code, not the requested one.
            _language = Locales.ContainsKey(value) ? value : SourceLanguage;
            Culture = CultureInfo.GetCultureInfo(_language);
        }
    }

    // Numbers, dates and other values inside rendered strings use this
    // culture, so a number reads "1.5" in English and "1,5" in German.
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(SourceLanguage);

    // Every shipped locale file, keyed by language code. The files are
    // embedded resources, so nothing depends on where the game's data
    // directories lie on disk.
    static Dictionary<string, Dictionary<string, string>> LoadLocales()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        var locales = new Dictionary<string, Dictionary<string, string>>();
        // Resources named with the locale. prefix fill the table, keyed by the rest of the name,
        // so locale.de becomes de. A later resource with the same code replaces an earlier one.
        foreach (string resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith("locale.", StringComparison.Ordinal)))
        {
            using Stream stream = assembly.GetManifestResourceStream(resource)!;
            locales[resource["locale.".Length..]] =
                JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }
        return locales;
    }

    // Every text key the shipped languages define, in locale-file order.
    public static IEnumerable<string> Keys => Locales[SourceLanguage].Keys;

    // The language's own entry for a key: null when the key is unknown or
    // empty, with no fallback to another language.
    public static string? TextIn(string language, string key)
        => Locales[language].TryGetValue(key, out string? text) && text.Length > 0 ? text : null;

    // How a language names itself and the flag it shows, falling back to
    // the language code and to no flag.
    public static string LanguageName(string language) => TextIn(language, "language.name") ?? language;
    public static string LanguageFlag(string language) => TextIn(language, "language.flag") ?? "";

    // The current language's text for the key, falling back to the source
    // language; the key itself if no language defines it.
    public static string T(string key)
        => TextIn(_language, key) ?? TextIn(SourceLanguage, key) ?? key;

    // T for keys whose texts carry format placeholders ({0}, {1}, ...),
    // formatted with the current language's culture.
    public static string T(string key, params object[] args)
        => string.Format(Culture, T(key), args);

    // Whether the key has a text in every shipped language. Untranslated
    // keys render in the source language.
    public static bool IsComplete(string key) => Locales.Keys.All(language => TextIn(language, key) != null);

    // An objective's localized title, falling back to the key, and its
    // text, null when no language defines it.
    public static string ObjectiveTitle(string key)
        => TextIn(_language, "objective." + key + ".title") ?? TextIn(SourceLanguage, "objective." + key + ".title") ?? key;

    /// <summary>
    /// Unlike ObjectiveTitle, this has no fallback to the key, so callers can tell when an
    /// objective has no text.
    /// </summary>
    public static string? ObjectiveText(string key)
        => TextIn(_language, "objective." + key + ".text") ?? TextIn(SourceLanguage, "objective." + key + ".text");

    // Where a unit type's or map's own name leads its texts.
    public static string UnitName(UnitType type) => TextIn(_language, "unit." + type.Id) ?? type.Name;
    /// <summary>
    /// Only the current language is tried, then the map's own Name, and the English locale is not
    /// consulted.
    /// </summary>
    public static string MapName(GameMap map) => TextIn(_language, "map." + map.Id) ?? map.Name;
}
