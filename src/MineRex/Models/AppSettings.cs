/*
 * Holds user preferences and persists them as indented JSON in a MineRex folder under the roaming
 * application data directory. Load and Save both swallow every exception: Load then returns
 * GetDefault, and Save simply returns.
 */
using System.IO;
using System.Text.Json;

namespace MineRex.Models;

public class AppSettings
{
    public string SelectedCaptureId { get; set; }
    public string SelectedRenderId { get; set; }
    public bool FollowB20Capture { get; set; }
    public bool FollowB20Render { get; set; }
    public bool StartInTray { get; set; }
    public bool SidetoneEnabled { get; set; }
    public string Theme { get; set; } = "Obsidian";
    public string Language { get; set; } = "pl";
    public bool MinimizeToTray { get; set; } = true;
    public float SidetoneVolume { get; set; } = 0.7f;
    public bool NoiseGateEnabled { get; set; } = true;
    public float GateThresholdDb { get; set; } = -42.0f;
    public bool CompressorEnabled { get; set; } = true;
    public bool EqualizerEnabled { get; set; } = true;
    /// <summary>
    /// A bare constructor gives ten zero gains, and a settings file without this property keeps
    /// them. Only GetDefault supplies the nonzero curve.
    /// </summary>
    public float[] EqGains { get; set; } = new float[10];
    public string CurrentPreset { get; set; } = "Ciepły (Warm)";
    public Dictionary<string, float[]> CustomPresets { get; set; } = new Dictionary<string, float[]>();
    public string PolarPattern { get; set; } = "CARDIOID";
    public Dictionary<string, float> LastB20GainDb { get; set; } = new();

    private static string SettingsFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MineRex", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                // A file holding just the JSON literal null deserializes to null, which also falls
                // back to the defaults.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? GetDefault();
            }
        }
        catch { }
        return GetDefault();
    }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsFilePath);
            // The MineRex folder is created on the first save, and WriteAllText replaces any
            // earlier file.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(this, options);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch { }
    }

    public static AppSettings GetDefault()
    {
        var defaults = new AppSettings();
        // Ten gains, the same count as the EqGains initializer, so code indexing either array sees
        // the same length.
        defaults.EqGains = new float[] { 2.5f, 3.5f, 2.5f, 1.0f, 0.0f, 0.5f, 1.5f, 2.0f, 1.0f, 0.5f };
        return defaults;
    }
}
