using System.Windows;
using System.Windows.Shapes;
using MineRex.Audio;
using MineRex.Localization;
using MineRex.Models;
using MineRex.Themes;
using Forms = System.Windows.Forms;

namespace MineRex;

public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly AudioEngine _engine;
    private readonly Forms.NotifyIcon _tray;
    private StudioMessage? _lastStatus;

    public MainWindow()
    {
        _settings = AppSettings.Load();
        var resources = Application.Current.Resources;
        _settings.Theme = ThemeManager.Apply(resources, _settings.Theme);
        _settings.Language = StudioLanguage.Apply(resources, _settings.Language);
        InitializeComponent();

        _engine = new AudioEngine();
        _engine.Dsp.EqualizerEnabled = _settings.EqualizerEnabled;
        _engine.Dsp.NoiseGateEnabled = _settings.NoiseGateEnabled;
        _engine.Dsp.GateThresholdDb = _settings.GateThresholdDb;
        _engine.Dsp.CompressorEnabled = _settings.CompressorEnabled;
        for (var band = 0; band < DspProcessor.Frequencies.Length; band++)
            _engine.Dsp.SetEqBand(band, _settings.EqGains[band]);
        _engine.SidetoneEnabled = _settings.SidetoneEnabled;
        _engine.SidetoneVolume = _settings.SidetoneVolume;

        // The engine raises its events on audio and COM threads.
        _engine.OnStatusMessage += message => Dispatcher.InvokeAsync(() => ShowStatus(message));
        _engine.OnAudioLevel += (peakDb, rmsDb, clipping) => Dispatcher.InvokeAsync(() => ShowLevel(peakDb, rmsDb, clipping));

        _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = Title, Visible = true };
        _tray.Click += (_, _) => ShowFromTray();

        _engine.WatchEndpoints();
        _engine.Start(_settings.SelectedCaptureId, _settings.SelectedRenderId);
    }

    public void PrepareStartup(bool autostart)
    {
        if (!autostart && !_settings.StartInTray) return;
        WindowState = WindowState.Minimized;
        Loaded += (_, _) => Hide();
    }

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => ThemeManager.UpdateCaption(this, _settings.Theme);

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && _settings.MinimizeToTray) Hide();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _settings.Save();
        _engine.Dispose();
        _tray.Dispose();
    }

    private void ShowStatus(StudioMessage? message)
    {
        _lastStatus = message;
        TxtStatus.Text = message?.ToString() ?? string.Empty;
        TxtFormat.Text = _engine.CaptureFormat ?? string.Empty;
    }

    private void ShowLevel(float peakDb, float rmsDb, bool clipping)
    {
        PbPeak.Value = peakDb;
        PbRms.Value = rmsDb;
        ClipLight.SetResourceReference(Shape.FillProperty, clipping ? "Danger" : "Track");
    }
}
