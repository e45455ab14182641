/*
 * Loads translated strings from an embedded resource once, on first use of the class, and tracks
 * the active language as an index into Languages. Apply sets that index and copies every string
 * into a resource dictionary under "L." keys. Text reads the same index for lookups made in code,
 * and StudioMessage defers that lookup until ToString.
 */
using System.Globalization;
using System.IO;
using System.Windows;

namespace MineRex.Localization;

internal static class StudioLanguage
{
    private static volatile int _languageIndex;

    public static IReadOnlyList<Language> Languages { get; } =
    [
        new("pl", "PL · Polski"),
        new("en", "EN · English"),
        new("es", "ES · Español"),
        new("de", "DE · Deutsch")
    ];

    /// <summary>
    /// Languages must stay declared above this field, because static initializers run in source
    /// order and ReadCatalog reads Languages.Count.
    /// </summary>
    private static readonly Dictionary<string, string[]> Catalog = ReadCatalog();

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Languages[_languageIndex].Code);

    public static string Apply(ResourceDictionary resources, string? requested)
    {
        // Null or unknown codes fall back to index 0, while "EN" matches "en" and picks index 1.
        var index = 0;
        for (var i = 0; i < Languages.Count; i++)
        {
            if (string.Equals(Languages[i].Code, requested, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }
        _languageIndex = index;
        foreach (var (key, values) in Catalog) resources[$"L.{key}"] = values[index];
        return Languages[index].Code;
    }

    public static string Text(string key, params object[] arguments)
    {
        // The index is read once so that the lookup and the format culture agree even if Apply
        // runs in between.
        var index = _languageIndex;
        var value = Catalog[key][index];
        return arguments.Length == 0 ? value : string.Format(CultureInfo.GetCultureInfo(Languages[index].Code), value, arguments);
    }

    private static Dictionary<string, string[]> ReadCatalog()
    {
        using var stream = typeof(StudioLanguage).Assembly.GetManifestResourceStream("MineRex.Localization.Strings.txt")!;
        using var reader = new StreamReader(stream);
        var catalog = new Dictionary<string, string[]>(StringComparer.Ordinal);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length == 0) continue;
            var values = line.Split('|');
            // Each line must hold a key and one non-blank entry per language, five fields in all.
            // Any other shape, or a duplicate key at Add, makes loading throw.
            if (values.Length != Languages.Count + 1 || values.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException("Incomplete translation: " + values[0]);
            catalog.Add(values[0], values[1..]);
        }
        return catalog;
    }

    public sealed record Language(string Code, string Label);
}

internal readonly record struct StudioMessage(string Key, params object[] Arguments)
{
    public override string ToString() => StudioLanguage.Text(Key, Arguments);
}
