/*
 * Switches the app between three named color themes by writing frozen solid brushes into a
 * resource dictionary under fixed keys. It also lets a window match its title bar to the theme
 * through the desktop window manager. Apply should run first, since UpdateCaption reads the Rail
 * and Text brushes back from the window's resources.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace MineRex.Themes;

internal static class ThemeManager
{
    public static IReadOnlyList<string> Names { get; } = ["Obsidian", "Paper", "Cobalt"];

    /// <summary>
    /// Each theme's color list is matched to these keys by position, so every list needs thirteen
    /// entries in this order.
    /// </summary>
    private static readonly string[] BrushKeys =
    [
        "Canvas", "Rail", "PanelBackground", "Inset", "Text", "Secondary", "Accent",
        "Border", "AccentTint", "Track", "OnAccent", "Success", "Danger"
    ];

    public static string Apply(ResourceDictionary resources, string? requested)
    {
        // Matching is case-sensitive, and null or an unknown name yields Obsidian. The chosen name
        // is returned so the caller can store it.
        var name = Names.Contains(requested) ? requested! : Names[0];
        string[] values = name switch
        {
            "Paper" =>
            [
                "EFEFEB", "F4F4F0", "FFFFFF", "F2F3F4", "191C20", "59626B", "2855F0",
                "D5D8D8", "E7ECFF", "D6DADF", "FFFFFF", "13784F", "AB303D"
            ],
            "Cobalt" =>
            [
                "10112B", "141537", "1B1C41", "22254F", "EFF0FF", "ADB1DF", "8FA8FF",
                "333767", "2C3165", "3C4173", "11142F", "71DEAD", "FF99A4"
            ],
            _ =>
            [
                "0B0D0F", "0F1113", "151719", "1D1F21", "F4F2ED", "A0A4A9", "D7FC68",
                "303337", "24291B", "34383B", "14190B", "71DEAD", "FF99A4"
            ]
        };
        for (var index = 0; index < BrushKeys.Length; index++)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + values[index]));
            // Frozen brushes cannot change and can be shared across threads.
            brush.Freeze();
            resources[BrushKeys[index]] = brush;
        }
        return name;
    }

    public static void UpdateCaption(Window window, string name)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // No handle exists until the native window is created, so calls made earlier do nothing.
        if (handle == IntPtr.Zero) return;
        var dark = name != "Paper" ? 1 : 0;
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
        if (window.TryFindResource("Rail") is SolidColorBrush rail)
        {
            var color = ToColorRef(rail.Color);
            DwmSetWindowAttribute(handle, 35, ref color, sizeof(int));
        }
        if (window.TryFindResource("Text") is SolidColorBrush text)
        {
            var color = ToColorRef(text.Color);
            DwmSetWindowAttribute(handle, 36, ref color, sizeof(int));
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Packs red into the low byte and blue into the third: R=0F, G=11, B=13 (hex) gives 0x13110F.
    /// </summary>
    private static int ToColorRef(Color color)
        => color.R | (color.G << 8) | (color.B << 16);
}
