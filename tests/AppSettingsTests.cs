/*
 * Checks that settings written by Save come back unchanged from Load, and that a truncated
 * settings file makes Load fall back to defaults. Each test points XDG_CONFIG_HOME at a fresh
 * temporary folder, so the settings file lives under it and the user's real configuration is
 * untouched. Dispose restores the earlier value and deletes the folder.
 */
using MineRex.Models;
using Xunit;

namespace MineRex.Tests;

public sealed class AppSettingsTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("minerex-").FullName;
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder.
    /// </summary>
    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(_home, true);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var settings = AppSettings.GetDefault();
        settings.Theme = "Cobalt";
        settings.GateThresholdDb = -30f;
        settings.SelectedCaptureId = "{capture}";
        settings.CustomPresets["Radio"] = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10];
        settings.Save();

        var loaded = AppSettings.Load();
        Assert.Equal("Cobalt", loaded.Theme);
        Assert.Equal(-30f, loaded.GateThresholdDb);
        Assert.Equal("{capture}", loaded.SelectedCaptureId);
        Assert.Equal(settings.EqGains, loaded.EqGains);
        Assert.Equal(settings.CustomPresets["Radio"], loaded.CustomPresets["Radio"]);
    }

    [Fact]
    public void BrokenFileLoadsDefaults()
    {
        Directory.CreateDirectory(Path.Combine(_home, "MineRex"));
        // The JSON is cut off after a property name, so it cannot be parsed; the expected Theme
        // and EqGains therefore come from the defaults.
        File.WriteAllText(Path.Combine(_home, "MineRex", "settings.json"), "{ \"Theme\": ");

        var loaded = AppSettings.Load();
        Assert.Equal("Obsidian", loaded.Theme);
        Assert.Equal(AppSettings.GetDefault().EqGains, loaded.EqGains);
    }
}
