/*
 * Prompts for a preset name. The box starts with the given default, fully selected on load so
 * typing replaces it. Save accepts only a non-blank trimmed name, then sets PresetName and a true
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using MineRex.Localization;

namespace MineRex;

public partial class PresetNameDialog : Window
{
    public string PresetName { get; private set; } = string.Empty;

    public PresetNameDialog(string defaultName = "")
    {
        InitializeComponent();
        TxtPresetName.Text = defaultName;
        this.Loaded += (s, e) =>
        {
            TxtPresetName.Focus();
            TxtPresetName.SelectAll();
        };
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtPresetName.Text.Trim();
        // Whitespace-only input is rejected here after trimming, and the dialog stays open.
        if (string.IsNullOrEmpty(name))
        {
            MessageBox.Show(this, StudioLanguage.Text("PresetNameRequired"), StudioLanguage.Text("MissingName"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        PresetName = name;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
