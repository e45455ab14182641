/*
 * Main window that connects the saved settings, the audio engine and the controls. The constructor
 * loads the settings, applies the theme and language, and configures the engine's processing. It
 * then builds the equalizer sliders and fills every control while `_updating` is set, and finally
 * starts watching endpoints and capturing. Device picks, follow-B20 switches and endpoint
 * notifications all go through `StartCapture`, which chooses the devices, looks for a B20 serial
 * and restarts the engine. Processing and sidetone controls write to both the engine and the
 * settings, then queue matching requests to the B20 through one serial chain of tasks. Settings
 * are saved only when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MineRex.Audio;
using MineRex.Hardware;
using MineRex.Localization;
using MineRex.Models;
using MineRex.Themes;
using Forms = System.Windows.Forms;

namespace MineRex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Written by the control handlers and saved only in `Window_Closed`.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly AudioEngine _engine;
    private readonly Forms.NotifyIcon _tray;
    /// <summary>
    /// One slider per equalizer frequency; the array index is the band number that `SetEqBand` and
    /// `EqGains` use.
    /// </summary>
    private readonly Slider[] _bandSliders = new Slider[DspProcessor.Frequencies.Length];
    /// <summary>
    /// Always listed first among the presets; picking a name that has no custom entry loads the
    /// default gains.
    /// </summary>
    private readonly string _builtInPreset = AppSettings.GetDefault().CurrentPreset;
    /// <summary>
    /// Kept so that a language change can show the same status again.
    /// </summary>
    private StudioMessage? _lastStatus;
    /// <summary>
    /// The devices the engine was last started with; `EndpointsChanged` compares against them
    /// before restarting.
    /// </summary>
    private AudioDeviceItem? _capture;
    private AudioDeviceItem? _render;
    /// <summary>
    /// Set only when the capture device is a B20 and a serial was found. It gates every B20 request
    /// and turns off the software sidetone.
    /// </summary>
    private string? _b20Serial;
    /// <summary>
    /// Effects requests are prepared only while this is true.
    /// </summary>
    private bool _b20Effects;
    /// <summary>
    /// Tail of the chain of B20 requests; each new request continues from it, so requests run one
    /// after another.
    /// </summary>
    private Task _b20Sends = Task.CompletedTask;
    /// <summary>
    /// Kinds that are queued but not yet prepared; `Add` fails on a duplicate, so each kind has at
    /// most one pending request.
    /// </summary>
    private readonly HashSet<string> _waitingB20 = [];
    // Set while the code itself moves controls, so that their handlers do not act.
    private bool _updating = true;

    public MainWindow()
    {
        _settings = AppSettings.Load();
        var resources = Application.Current.Resources;
        // `Apply` returns the theme it actually used, and that value is stored back into the
        // settings.
        _settings.Theme = ThemeManager.Apply(resources, _settings.Theme);
        _settings.Language = StudioLanguage.Apply(resources, _settings.Language);
        InitializeComponent();

        _engine = new AudioEngine();
        _engine.Dsp.EqualizerEnabled = _settings.EqualizerEnabled;
        _engine.Dsp.NoiseGateEnabled = _settings.NoiseGateEnabled;
        _engine.Dsp.GateThresholdDb = _settings.GateThresholdDb;
        _engine.Dsp.CompressorEnabled = _settings.CompressorEnabled;
        // Requires `EqGains` to hold at least one entry per frequency.
        for (var band = 0; band < DspProcessor.Frequencies.Length; band++)
            _engine.Dsp.SetEqBand(band, _settings.EqGains[band]);

        // The engine raises its events on audio and COM threads.
        _engine.OnStatusMessage += message => Dispatcher.InvokeAsync(() => ShowStatus(message));
        _engine.OnAudioLevel += (peakDb, rmsDb, clipping) => Dispatcher.InvokeAsync(() => ShowLevel(peakDb, rmsDb, clipping));
        _engine.OnMuteChanged += muted => Dispatcher.InvokeAsync(() => ShowMute(muted));
        _engine.OnVolumeChanged += volume => Dispatcher.InvokeAsync(() => ShowVolume(volume));
        _engine.OnEndpointsChanged += () => Dispatcher.InvokeAsync(EndpointsChanged);

        for (var band = 0; band < _bandSliders.Length; band++)
        {
            // Copied per iteration because the lambda below would otherwise capture the shared
            // loop variable and see its final value.
            var index = band;
            var frequency = DspProcessor.Frequencies[band];
            var slider = new Slider
            {
                Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Height = 140,
                HorizontalAlignment = HorizontalAlignment.Center, Value = _settings.EqGains[band]
            };
            slider.ValueChanged += (_, e) => BandChanged(index, (float)e.NewValue);
            var label = new TextBlock
            {
                Text = frequency >= 1000 ? $"{frequency / 1000}k" : $"{frequency}",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // A resource reference, so the label colour follows later theme changes.
            label.SetResourceReference(TextBlock.ForegroundProperty, "Secondary");
            EqBands.Children.Add(new StackPanel { Children = { slider, label } });
            _bandSliders[band] = slider;
        }
        // These assignments run while `_updating` is still true, so their change handlers return
        // without acting.
        ChkFollowB20Capture.IsChecked = _settings.FollowB20Capture;
        ChkFollowB20Render.IsChecked = _settings.FollowB20Render;
        ChkNoiseGate.IsChecked = _settings.NoiseGateEnabled;
        SldGateThreshold.Value = _settings.GateThresholdDb;
        ChkCompressor.IsChecked = _settings.CompressorEnabled;
        ChkEqualizer.IsChecked = _settings.EqualizerEnabled;
        ChkSidetone.IsChecked = _settings.SidetoneEnabled;
        SldSidetoneVolume.Value = _settings.SidetoneVolume;
        CmbTheme.ItemsSource = ThemeManager.Names;
        CmbTheme.SelectedItem = _settings.Theme;
        CmbLanguage.ItemsSource = StudioLanguage.Languages;
        // `First` throws unless the code returned by `StudioLanguage.Apply` appears in
        // `Languages`.
        CmbLanguage.SelectedItem = StudioLanguage.Languages.First(language => language.Code == _settings.Language);
        ChkMinimizeToTray.IsChecked = _settings.MinimizeToTray;
        ChkStartInTray.IsChecked = _settings.StartInTray;
        FillPresets(_settings.CurrentPreset);
        _updating = false;

        _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = Title, Visible = true };
        _tray.Click += (_, _) => ShowFromTray();

        _engine.WatchEndpoints();
        // Capture starts only after every control holds its saved value.
        StartCapture();
    }

    public void PrepareStartup(bool autostart)
    {
        // Without autostart or the start-in-tray option, the window opens normally.
        if (!autostart && !_settings.StartInTray) return;
        WindowState = WindowState.Minimized;
        // The window is hidden once it has loaded, leaving only the tray icon.
        Loaded += (_, _) => Hide();
    }

    public void ShowFromTray()
    {
        Show();
        // `Show` alone would leave a minimized window minimized.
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
        // Settings are saved before the engine and tray icon are disposed.
        _settings.Save();
        _engine.Dispose();
        _tray.Dispose();
    }

    private void ShowStatus(StudioMessage? message)
    {
        _lastStatus = message;
        TxtStatus.Text = message?.ToString() ?? string.Empty;
        // Refreshed with each status because a restart can change the capture format.
        TxtFormat.Text = _engine.CaptureFormat ?? string.Empty;
    }

    private void ShowLevel(float peakDb, float rmsDb, bool clipping)
    {
        PbPeak.Value = peakDb;
        PbRms.Value = rmsDb;
        ClipLight.SetResourceReference(Shape.FillProperty, clipping ? "Danger" : "Track");
    }

    private (AudioDeviceItem? Capture, AudioDeviceItem? Render) RefreshDevices()
    {
        var captures = _engine.GetCaptureDevices();
        var renders = _engine.GetRenderDevices();
        // Capture falls back to the first device listed, while render may stay null and is passed
        // to the engine that way.
        var capture = Pick(captures, _settings.FollowB20Capture, _settings.SelectedCaptureId) ?? captures.FirstOrDefault();
        var render = Pick(renders, _settings.FollowB20Render, _settings.SelectedRenderId);
        // Suppresses the selection handlers, which would otherwise call `StartCapture` again.
        _updating = true;
        CmbCapture.ItemsSource = captures;
        CmbCapture.SelectedItem = capture;
        CmbRender.ItemsSource = renders;
        CmbRender.SelectedItem = render;
        _updating = false;
        return (capture, render);
    }

    /// <summary>
    /// When following, the first B20 in the list wins over the saved id. Otherwise, or when no B20
    /// is present, the device matching the saved id is used; with no match the result is null.
    /// </summary>
    private static AudioDeviceItem? Pick(List<AudioDeviceItem> devices, bool followB20, string? savedId)
        => (followB20 ? devices.FirstOrDefault(device => device.IsPellabexB20) : null)
           ?? devices.FirstOrDefault(device => device.Id == savedId);

    private void StartCapture() => StartCapture(RefreshDevices());

    private void StartCapture((AudioDeviceItem? Capture, AudioDeviceItem? Render) devices)
    {
        (_capture, _render) = devices;
        // A serial is looked up only for a B20 capture device, and the effects check runs only if
        // a serial was found.
        _b20Serial = _capture is { IsPellabexB20: true } ? PellabexDeviceControls.FindSerial(_capture.Id) : null;
        _b20Effects = _b20Serial != null && PellabexDeviceControls.HasEndpointEffects(_capture!.Id);
        // Must follow the serial lookup, since the software sidetone depends on whether a B20 is
        // known.
        ApplySidetone();
        _engine.Start(_capture?.Id, _render?.Id);
        // Both the mute button and the volume slider depend on `CanControlMute`.
        BtnMute.IsEnabled = SldVolume.IsEnabled = _engine.CanControlMute;
        ShowMute(_engine.GetMute());
        ShowVolume(_engine.GetVolume());
        // The devices request does not use the serial.
        QueueB20("devices", _ => PellabexDeviceControls.RequestDevicesAsync);
        // After each start the B20 is sent the current sidetone and effects, so the device matches
        // the settings.
        SendSidetoneToB20();
        SendEffectsToB20();
    }

    private void EndpointsChanged()
    {
        var devices = RefreshDevices();
        // Restarts only if capture has stopped or the chosen ids have changed; otherwise only the
        // lists are refreshed.
        if (!_engine.IsCapturing || devices.Capture?.Id != _capture?.Id || devices.Render?.Id != _render?.Id)
            StartCapture(devices);
    }

    private void CmbCapture_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || CmbCapture.SelectedItem is not AudioDeviceItem device) return;
        // With follow-B20 on, `Pick` still prefers a B20 over this saved id.
        _settings.SelectedCaptureId = device.Id;
        StartCapture();
    }

    private void CmbRender_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || CmbRender.SelectedItem is not AudioDeviceItem device) return;
        _settings.SelectedRenderId = device.Id;
        StartCapture();
    }

    private void ChkFollowB20_Click(object sender, RoutedEventArgs e)
    {
        // Both flags are read whichever box was clicked.
        _settings.FollowB20Capture = ChkFollowB20Capture.IsChecked == true;
        _settings.FollowB20Render = ChkFollowB20Render.IsChecked == true;
        StartCapture();
    }

    /// <summary>
    /// The button names the action: while muted it shows the unmute text.
    /// </summary>
    private void ShowMute(bool muted) => BtnMute.SetResourceReference(ContentProperty, muted ? "L.Unmute" : "L.Mute");

    private void ShowVolume(float volume)
    {
        // Keeps `SldVolume_ValueChanged` from sending the engine's own reported volume back to it.
        _updating = true;
        SldVolume.Value = volume;
        _updating = false;
    }

    private void BtnMute_Click(object sender, RoutedEventArgs e) => _engine.ToggleMute();

    private void SldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updating) _engine.SetVolume((float)e.NewValue);
    }

    private void ChkProcessing_Click(object sender, RoutedEventArgs e)
    {
        // Each line sets the processor and the saved setting to the same checkbox state.
        _engine.Dsp.NoiseGateEnabled = _settings.NoiseGateEnabled = ChkNoiseGate.IsChecked == true;
        _engine.Dsp.CompressorEnabled = _settings.CompressorEnabled = ChkCompressor.IsChecked == true;
        _engine.Dsp.EqualizerEnabled = _settings.EqualizerEnabled = ChkEqualizer.IsChecked == true;
        DrawEqualizer();
        SendEffectsToB20();
    }

    private void SldGateThreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating) return;
        _engine.Dsp.GateThresholdDb = _settings.GateThresholdDb = (float)e.NewValue;
        SendEffectsToB20();
    }

    private void BandChanged(int band, float gainDb)
    {
        if (_updating) return;
        _engine.Dsp.SetEqBand(band, gainDb);
        _settings.EqGains[band] = gainDb;
        DrawEqualizer();
        SendEffectsToB20();
    }

    private void EqCurveArea_SizeChanged(object sender, SizeChangedEventArgs e) => DrawEqualizer();

    /// <summary>
    /// Plots 96 response values evenly across the width. The values are clamped to ±18, with +18 at
    /// the top, 0 in the middle and -18 at the bottom. For example, 9 with a height of 100 gives y
    /// = 50 × (1 − 0.5) = 25.
    /// </summary>
    private void DrawEqualizer()
    {
        var response = new double[96];
        _engine.Dsp.ReadEqualizerResponse(response);
        double width = EqCurveArea.ActualWidth, height = EqCurveArea.ActualHeight;
        var points = new PointCollection(response.Length);
        for (var i = 0; i < response.Length; i++)
            points.Add(new Point(width * i / (response.Length - 1), height / 2 * (1 - Math.Clamp(response[i], -18, 18) / 18)));
        EqCurve.Points = points;
    }

    private void FillPresets(string selected)
    {
        _updating = true;
        // `Distinct` keeps a custom preset named like the built-in one from appearing twice;
        // picking that name loads the custom gains, because custom presets are checked first.
        CmbPreset.ItemsSource = _settings.CustomPresets.Keys.Prepend(_builtInPreset).Distinct().ToList();
        CmbPreset.SelectedItem = selected;
        _updating = false;
    }

    private void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || CmbPreset.SelectedItem is not string name) return;
        _settings.CurrentPreset = name;
        var gains = _settings.CustomPresets.TryGetValue(name, out var custom) ? custom : AppSettings.GetDefault().EqGains;
        // Each assignment fires `BandChanged` (`_updating` is false here), which updates the
        // processor, the settings, the curve and the B20 queue; repeated effects requests collapse
        // into one.
        for (var band = 0; band < _bandSliders.Length; band++)
            _bandSliders[band].Value = gains[band];
    }

    private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PresetNameDialog(_settings.CurrentPreset) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Cloned so the preset does not share the live `EqGains` array that `BandChanged` changes;
        // an existing preset of the same name is overwritten.
        _settings.CustomPresets[dialog.PresetName] = (float[])_settings.EqGains.Clone();
        _settings.CurrentPreset = dialog.PresetName;
        FillPresets(dialog.PresetName);
    }

    private void Sidetone_Changed(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        _settings.SidetoneEnabled = ChkSidetone.IsChecked == true;
        _settings.SidetoneVolume = (float)SldSidetoneVolume.Value;
        ApplySidetone();
        SendSidetoneToB20();
    }

    // While a B20 is known its own sidetone serves, and the software one stays off.
    private void ApplySidetone()
    {
        _engine.SidetoneEnabled = _settings.SidetoneEnabled && _b20Serial == null;
        _engine.SidetoneVolume = _settings.SidetoneVolume;
    }

    private void SendSidetoneToB20() => QueueB20("sidetone", serial =>
    {
        // Disabled sends 0; for example, a volume of 0.35 sends 35.
        var level = _settings.SidetoneEnabled ? (int)Math.Round(_settings.SidetoneVolume * 100) : 0;
        return token => PellabexDeviceControls.SetSidetoneAsync(serial, level, token);
    });

    private void SendEffectsToB20() => QueueB20("effects", serial =>
    {
        // Returning null sends nothing, but the kind has already left the waiting set.
        if (!_b20Effects) return null;
        // Maps a threshold of -60 to 0, -30 to 50 and 0 to 100, clamped to 0–100; the value is 0
        // when the gate is off.
        var gate = _settings.NoiseGateEnabled ? Math.Clamp((int)Math.Round((_settings.GateThresholdDb + 60) / 60 * 100), 0, 100) : 0;
        // Sends bands 1 to 9 only, each clamped to ±6, or zeros while the equalizer is off.
        var equalizer = _settings.EqGains[1..10].Select(gain => _settings.EqualizerEnabled ? Math.Clamp(gain, -6d, 6d) : 0d).ToArray();
        return token => PellabexDeviceControls.SetEffectsAsync(serial, gate, null, equalizer, token);
    });

    // B20 requests go out one at a time off the UI thread. A kind of request that is already waiting
    // is not queued again: when its turn comes it takes the settings as they are then.
    private void QueueB20(string kind, Func<string, Func<CancellationToken, Task>?> prepare)
    {
        // Nothing is queued without a serial or while the same kind is still waiting.
        if (_b20Serial == null || !_waitingB20.Add(kind)) return;
        // `Unwrap` makes the chain wait for the async body itself, so the next request starts only
        // after this send ends; errors are caught inside, so a failure does not stop the chain.
        _b20Sends = _b20Sends.ContinueWith(async previous =>
        {
            try
            {
                // Runs on the UI thread, which reads the settings and serial at send time.
                // Removing the kind here lets later changes queue again, and if the B20 is gone by
                // now nothing is sent.
                var send = await Dispatcher.InvokeAsync(() =>
                {
                    _waitingB20.Remove(kind);
                    return _b20Serial is { } serial ? prepare(serial) : null;
                });
                if (send != null) await send(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A failed request is shown as a status message.
                _ = Dispatcher.InvokeAsync(() => ShowStatus(new StudioMessage("B20Error", ex.Message)));
            }
        }, TaskScheduler.Default).Unwrap();
    }

    private void BtnRecord_Click(object sender, RoutedEventArgs e) => _engine.StartRecordingTest();

    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        _engine.StopRecordingTest();
        _engine.StopTestPlayback();
    }

    /// <summary>
    /// Plays to the current render device, whose id may be null.
    /// </summary>
    private void BtnPlay_Click(object sender, RoutedEventArgs e) => _engine.PlayTestRecording(_render?.Id);

    private void CmbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || CmbTheme.SelectedItem is not string theme) return;
        // The caption is updated with the theme that `Apply` actually used.
        _settings.Theme = ThemeManager.Apply(Application.Current.Resources, theme);
        ThemeManager.UpdateCaption(this, _settings.Theme);
    }

    private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || CmbLanguage.SelectedItem is not StudioLanguage.Language language) return;
        _settings.Language = StudioLanguage.Apply(Application.Current.Resources, language.Code);
        // Shows the last status again so its text is rebuilt after the language switch.
        ShowStatus(_lastStatus);
    }

    private void ChkTray_Click(object sender, RoutedEventArgs e)
    {
        // Only stored here; `MinimizeToTray` is read on each minimize and `StartInTray` in
        // `PrepareStartup`.
        _settings.MinimizeToTray = ChkMinimizeToTray.IsChecked == true;
        _settings.StartInTray = ChkStartInTray.IsChecked == true;
    }
}
