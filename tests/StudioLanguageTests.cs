/*
 * Scans the program's source files for localisation keys and checks that each has text in
 * StudioLanguage. It then checks that Text and StudioMessage format their arguments by the
 * language's conventions.
 */
using System.Text.RegularExpressions;
using MineRex.Localization;
using Xunit;

namespace MineRex.Tests;

public class StudioLanguageTests
{
    private static readonly string Sources = FindSources();

    /// <summary>
    /// Walks up from the test output folder until a folder holds src/MineRex.csproj. If none does,
    /// Parent becomes null and the loop throws.
    /// </summary>
    private static string FindSources()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "src", "MineRex.csproj"))) folder = folder.Parent!;
        return Path.Combine(folder.FullName, "src");
    }

    /// <summary>
    /// Files under obj are skipped so generated copies are not scanned; group 1 of each regex
    /// captures the key.
    /// </summary>
    private static IEnumerable<string> Keys(string pattern, string regex)
        => Directory.EnumerateFiles(Sources, pattern, SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(path => Regex.Matches(File.ReadAllText(path), regex).Select(match => match.Groups[1].Value));

    [Fact]
    public void EveryKeyTheProgramUsesIsInTheCatalog()
    {
        var keys = Keys("*.cs", @"(?:Text|StudioMessage)\(""(\w+)""")
            .Concat(Keys("*.cs", @"""L\.(\w+)"""))
            .Concat(Keys("*.xaml", @"\{DynamicResource L\.(\w+)\}"))
            .Distinct().ToList();
        Assert.Contains("NoMicrophone", keys);
        Assert.Contains("Peak", keys);
        Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(StudioLanguage.Text(key))));
    }

    [Fact]
    public void TextFormatsItsArgumentsInTheLanguage()
    {
        Assert.Equal("Przechwytywanie aktywne: PELLABEX B20", StudioLanguage.Text("CaptureActive", "PELLABEX B20"));
        // 44.1 is expected as 44,1, so numbers follow the language's decimal separator.
        Assert.Equal("44,1 kHz · 24 bit PCM · kanały: 2", new StudioMessage("AudioFormat", 44.1, 24, "PCM", 2).ToString());
    }
}
