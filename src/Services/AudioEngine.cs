/*
 * Captures audio from one WASAPI microphone endpoint, decodes each buffer to 32-bit float, runs it
 * through the DSP processor and then sends the result to level events, an optional sidetone output
 * and an optional test WAV file. Start tears down any earlier session, picks the devices, builds
 * capture, mute tracking and sidetone, and starts recording. Stop releases them and resets the
 * mute state. The mute flag is written under its own lock and read without a lock on the capture
 * thread, and the WAV writer is shared with the capture callback under a separate lock. Test
 * playback reads the last recorded file back through its own output.
 */
using System.IO;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MineRex.Audio;

public class AudioEngine : IDisposable
{
    /// <summary>
    /// Lives as long as the engine and is used for all device lookups and notifications; it is
    /// disposed only in Dispose.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();
    private WasapiCapture? _capture;
    private WasapiOut? _sidetoneOut;
    private BufferedWaveProvider? _sidetoneBuffer;
    private WasapiOut? _playbackOut;
    private AudioFileReader? _playbackReader;
    /// <summary>
    /// Scratch buffers for the capture callback: they grow when a larger buffer arrives, never
    /// shrink, and are reused so later callbacks do not allocate.
    /// </summary>
    private float[] _samples = [];
    private byte[] _processedBytes = [];
    private float[] _sidetoneSamples = [];
    private byte[] _sidetoneBytes = [];
    /// <summary>
    /// Set in Start from the capture format; tells the decoder how to read the raw bytes.
    /// </summary>
    private CaptureSampleFormat _sampleFormat;
    /// <summary>
    /// Always IEEE float at the capture's rate and channel count, whatever the input bit depth. The
    /// sidetone buffer and the test WAV writer both use it. It is null after Stop, which
    /// StartRecordingTest checks.
    /// </summary>
    private WaveFormat? _processedFormat;
    private MMDevice? _currentCaptureDevice;
    private MMDevice? _currentRenderDevice;
    private MMDeviceNotificationClient? _deviceNotifications;

    public event Action<float, float, bool>? OnAudioLevel;
    public event Action<bool>? OnMuteChanged;
    public event Action<float>? OnVolumeChanged;
    internal event Action<Localization.StudioMessage>? OnStatusMessage;
    public event Action? OnEndpointsChanged;

    public bool IsCapturing => _capture != null && _capture.CaptureState == CaptureState.Capturing;
    /// <summary>
    /// Starts at 48000 Hz and is reconfigured in Start to the real capture rate and channel count.
    /// </summary>
    public DspProcessor Dsp { get; } = new(48000);
    public bool CanControlMute => _endpointVolume != null;
    /// <summary>
    /// True only when the endpoint reports the Mute bit in its hardware-support mask.
    /// </summary>
    public bool HasHardwareMute => _endpointVolume is { } endpoint && (endpoint.HardwareSupport & EEndpointHardwareSupport.Mute) != 0;

    /// <summary>Utrzymuje subskrypcję zdarzeń audio niezależnie od ostatniego urządzenia przeglądanego w UI.</summary>
    public void WatchEndpoints()
    {
        // Only one notification client is created per engine, however often this is called. Start
        // and Stop do not affect it, and it is disposed in Dispose.
        if (_deviceNotifications != null) return;
        _deviceNotifications = _enumerator.CreateNotificationClient(false);
        _deviceNotifications.DeviceAdded += (_, _) => OnEndpointsChanged?.Invoke();
        _deviceNotifications.DeviceRemoved += (_, _) => OnEndpointsChanged?.Invoke();
        _deviceNotifications.DeviceStateChanged += (_, _) => OnEndpointsChanged?.Invoke();
    }
    public bool IsSidetoneAvailable => _sidetoneOut != null && _sidetoneBuffer != null;
    public bool SidetoneEnabled { get; set; } = false;
    public float SidetoneVolume { get; set; } = 0.7f;
    public string? CaptureFormat
    {
        get
        {
            var format = _capture?.WaveFormat;
            if (format == null) return null;
            // All PCM widths (16, 24 and 32 bit) are labelled PCM; only Float32 is labelled float.
            string encoding = _sampleFormat == CaptureSampleFormat.Float32 ? "float" : "PCM";
            return Localization.StudioLanguage.Text("AudioFormat",
                format.SampleRate / 1000.0,
                format.BitsPerSample,
                encoding,
                format.Channels);
        }
    }
    private readonly object _recordLock = new();
    private readonly object _muteStateLock = new();
    private AudioEndpointVolume? _endpointVolume;
    private AudioEndpointVolumeNotificationDelegate? _endpointNotification;
    /// <summary>
    /// Null means no endpoint value has been seen yet, so the first observation always applies.
    /// Stop resets it to null.
    /// </summary>
    private bool? _lastEndpointMute;
    /// <summary>
    /// Written by UI and endpoint-notification threads and read by the capture callback without a
    /// lock, so it is volatile.
    /// </summary>
    private volatile bool _captureMuted;

    public bool IsRecording { get { lock (_recordLock) { return _waveWriter != null; } } }
    public bool IsPlayingTest { get; private set; }
    public string? LastTestRecordingPath { get; private set; }
    private WaveFileWriter? _waveWriter;

    public List<AudioDeviceItem> GetCaptureDevices()
    {
        var list = new List<AudioDeviceItem>();
        try
        {
            foreach (var d in _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                bool isB20 = d.FriendlyName.Contains("B20", StringComparison.OrdinalIgnoreCase) || d.ID.Contains("1395", StringComparison.OrdinalIgnoreCase);
                list.Add(new AudioDeviceItem { Id = d.ID, Name = d.FriendlyName, IsPellabexB20 = isB20 });
            }
        }
        catch (Exception ex) { OnStatusMessage?.Invoke(new Localization.StudioMessage("DevicesError", ex.Message)); }
        return list.OrderByDescending(x => x.IsPellabexB20).ToList();
    }

    public List<AudioDeviceItem> GetRenderDevices()
    {
        var list = new List<AudioDeviceItem>();
        try
        {
            // Render devices are flagged by name only. Errors are swallowed, and an empty or
            // partial list is returned.
            foreach (var d in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                bool isB20 = d.FriendlyName.Contains("B20", StringComparison.OrdinalIgnoreCase);
                list.Add(new AudioDeviceItem { Id = d.ID, Name = d.FriendlyName, IsPellabexB20 = isB20 });
            }
        }
        catch { }
        return list;
    }

    public void Start(string? captureDeviceId, string? renderDeviceId, bool useDefaultRender = true)
    {
        // Stopping first ensures a restart never leaves two captures or two sidetone outputs
        // running.
        Stop();
        try
        {
            if (!string.IsNullOrEmpty(captureDeviceId))
                _currentCaptureDevice = _enumerator.GetDevice(captureDeviceId);
            else
            {
                // With no explicit id, the first flagged device is used, otherwise the first
                // active one.
                var captureDevices = GetCaptureDevices();
                var preferred = captureDevices.FirstOrDefault(d => d.IsPellabexB20) ?? captureDevices.FirstOrDefault();
                if (preferred != null)
                    _currentCaptureDevice = _enumerator.GetDevice(preferred.Id);
            }

            if (_currentCaptureDevice == null)
            {
                OnStatusMessage?.Invoke(new Localization.StudioMessage("NoMicrophone"));
                return;
            }

            // The render device comes from an explicit id, else the default console endpoint if
            // useDefaultRender is set; otherwise there is none and sidetone stays off.
            if (!string.IsNullOrEmpty(renderDeviceId))
                _currentRenderDevice = _enumerator.GetDevice(renderDeviceId);
            else if (useDefaultRender)
                _currentRenderDevice = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);

            // Event-synchronised capture with a 20 ms buffer.
            _capture = new WasapiCapture(_currentCaptureDevice, true, 20);
            var srcFormat = _capture.WaveFormat;
            // Throws NotSupportedException for formats the decoder cannot read. The outer catch
            // then calls Stop and reports AudioStartError.
            _sampleFormat = CaptureSampleDecoder.GetFormat(srcFormat);

            _processedFormat = WaveFormat.CreateIeeeFloatWaveFormat(srcFormat.SampleRate, srcFormat.Channels);
            Dsp.Configure(srcFormat.SampleRate, srcFormat.Channels);

            try
            {
                var endpoint = _currentCaptureDevice.AudioEndpointVolume;
                // The current mute state is seeded before subscribing, so the flag is correct
                // before the first notification.
                ObserveEndpointMute(endpoint.Mute);
                _endpointVolume = endpoint;
                _endpointNotification = data =>
                {
                    // Notifications from an endpoint that is no longer current are ignored, so a
                    // late callback after a restart cannot change the new session's state.
                    if (ReferenceEquals(_endpointVolume, endpoint)) EndpointVolume_OnVolumeNotification(data);
                };
                endpoint.OnVolumeNotification += _endpointNotification;
            }
            catch { _endpointVolume = null; }

            // Must run after _processedFormat is set, because the sidetone buffer is built in that
            // format.
            InitSidetone();

            _capture.DataAvailable += OnCaptureDataAvailable;
            _capture.RecordingStopped += (s, a) =>
            {
                // Stop events from an earlier capture instance are ignored. A capture error also
                // raises OnEndpointsChanged so the device list can be refreshed.
                if (a.Exception != null && s == _capture)
                {
                    OnStatusMessage?.Invoke(new Localization.StudioMessage("CaptureError", a.Exception.Message));
                    OnEndpointsChanged?.Invoke();
                }
            };
            _capture.StartRecording();

            OnStatusMessage?.Invoke(new Localization.StudioMessage("CaptureActive", _currentCaptureDevice?.FriendlyName));
        }
        catch (Exception ex)
        {
            // Releases whatever was built before the failure.
            Stop();
            OnStatusMessage?.Invoke(new Localization.StudioMessage("AudioStartError", ex.Message));
        }
    }

    private void InitSidetone()
    {
        try
        {
            // Without a render device there is no sidetone, and IsSidetoneAvailable stays false.
            if (_currentRenderDevice == null || _processedFormat == null) return;

            // On overflow, incoming data is dropped instead of throwing, so a lagging output
            // cannot make latency grow without limit.
            _sidetoneBuffer = new BufferedWaveProvider(_processedFormat) { DiscardOnBufferOverflow = true };
            _sidetoneOut = new WasapiOut(_currentRenderDevice, AudioClientShareMode.Shared, true, 20);
            _sidetoneOut.Init(_sidetoneBuffer);
            _sidetoneOut.Play();
        }
        catch (Exception ex)
        {
            _sidetoneOut?.Dispose();
            _sidetoneOut = null;
            _sidetoneBuffer = null;
            OnStatusMessage?.Invoke(new Localization.StudioMessage("SidetoneError", ex.Message));
        }
    }

    private void OnCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {

        // Ignores buffers from any capture other than the current one, such as one replaced by a
        // restart.
        if (sender is not WasapiCapture capture || !ReferenceEquals(capture, _capture)) return;
        var fmt = capture.WaveFormat;
        // Frames times channels. Example: 16-bit stereo has BlockAlign 4, so 3840 bytes give 960
        // frames and 1920 samples, and dstBytes is 7680.
        int sampleCount = e.BytesRecorded / fmt.BlockAlign * fmt.Channels;
        if (sampleCount == 0) return;
        int dstBytes = sampleCount * sizeof(float);
        if (_processedBytes.Length < dstBytes) _processedBytes = new byte[dstBytes];

        // While muted, decoding and DSP are skipped and the meter shows -60 dB. The recording
        // still receives silence of the same length, so its timeline stays continuous.
        if (_captureMuted)
        {
            // Bez dekodowania i DSP, ale stream zapisuje ciągłą ciszę.
            OnAudioLevel?.Invoke(-60f, -60f, false);
            lock (_recordLock)
            {
                if (_waveWriter != null)
                {
                    // Zeroed bytes are 0.0f samples, which is silence.
                    Array.Clear(_processedBytes, 0, dstBytes);
                    _waveWriter.Write(_processedBytes, 0, dstBytes);
                }
            }
            return;
        }

        if (_samples.Length < sampleCount) _samples = new float[sampleCount];
        CaptureSampleDecoder.Decode(_sampleFormat, e.Buffer.AsSpan(0, e.BytesRecorded), _samples.AsSpan(0, sampleCount));

        // Processes the samples in place, so the meter, sidetone and recording all get the
        // processed signal.
        Dsp.Process(_samples, 0, sampleCount);
        OnAudioLevel?.Invoke(Dsp.CurrentPeakDb, Dsp.CurrentRmsDb, Dsp.IsClipping);
        Buffer.BlockCopy(_samples, 0, _processedBytes, 0, dstBytes);

        // The mute flag is checked again because another thread may have set it since the earlier
        // check, and muting also clears the sidetone buffer.
        if (!_captureMuted && SidetoneEnabled && _sidetoneBuffer is { } sidetone && _sidetoneOut != null)
        {
            float gain = SidetoneVolume;
            // At exactly unity gain the processed bytes are queued directly, skipping the scaled
            // copy.
            if (gain == 1f)
            {
                sidetone.AddSamples(_processedBytes, 0, dstBytes);
            }
            else
            {
                if (_sidetoneSamples.Length < sampleCount) _sidetoneSamples = new float[sampleCount];
                if (_sidetoneBytes.Length < dstBytes) _sidetoneBytes = new byte[dstBytes];
                for (int i = 0; i < sampleCount; i++) _sidetoneSamples[i] = _samples[i] * gain;
                Buffer.BlockCopy(_sidetoneSamples, 0, _sidetoneBytes, 0, dstBytes);
                sidetone.AddSamples(_sidetoneBytes, 0, dstBytes);
            }
        }

        lock (_recordLock)
        {
            // Checked again under the lock so a mute that arrives mid-callback still records
            // silence.
            if (_captureMuted) Array.Clear(_processedBytes, 0, dstBytes);
            _waveWriter?.Write(_processedBytes, 0, dstBytes);
        }
    }

    public void StartRecordingTest()
    {
        if (!IsCapturing || _processedFormat == null) { OnStatusMessage?.Invoke(new Localization.StudioMessage("StartCaptureFirst")); return; }
        StopTestPlayback();
        try
        {
            // The file name contains the process id, so each new test in this process overwrites
            // the same file.
            var tempDir = Path.Combine(Path.GetTempPath(), "MineRex");
            Directory.CreateDirectory(tempDir);
            lock (_recordLock)
            {
                // Does nothing if a recording is already open.
                if (_waveWriter != null) return;
                var path = Path.Combine(tempDir, $"MicTest-{Environment.ProcessId}.wav");
                _waveWriter = new WaveFileWriter(path, _processedFormat);
                LastTestRecordingPath = path;
            }
            OnStatusMessage?.Invoke(new Localization.StudioMessage("RecordingSample"));
        }
        catch (Exception ex) { OnStatusMessage?.Invoke(new Localization.StudioMessage("RecordStartError", ex.Message)); }
    }

    public void StopRecordingTest()
    {
        try
        {
            lock (_recordLock)
            {
                // The writer is cleared under the lock before it is disposed, so the capture
                // callback can never write to a disposed writer. Disposing it finishes the WAV
                // file.
                if (_waveWriter == null) return;
                var writer = _waveWriter;
                _waveWriter = null;
                writer.Dispose();
            }
            OnStatusMessage?.Invoke(new Localization.StudioMessage("RecordingDone"));
        }
        catch (Exception ex) { OnStatusMessage?.Invoke(new Localization.StudioMessage("RecordingSaveError", ex.Message)); }
    }

    public void PlayTestRecording(string? renderDeviceId = null)
    {
        if (string.IsNullOrEmpty(LastTestRecordingPath) || !File.Exists(LastTestRecordingPath)) { OnStatusMessage?.Invoke(new Localization.StudioMessage("NoSample")); return; }
        StopTestPlayback();
        try
        {
            // Reuses the session's render device when there is one; otherwise uses the given id or
            // the default console endpoint.
            if (_currentRenderDevice == null)
                _currentRenderDevice = renderDeviceId != null ? _enumerator.GetDevice(renderDeviceId) : _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);

            _playbackReader = new AudioFileReader(LastTestRecordingPath);
            _playbackOut = new WasapiOut(_currentRenderDevice, AudioClientShareMode.Shared, true, 50);
            _playbackOut.Init(_playbackReader);
            // Clears IsPlayingTest when playback ends, whether it ran to the end or was stopped.
            _playbackOut.PlaybackStopped += (s, a) => { IsPlayingTest = false; OnStatusMessage?.Invoke(new Localization.StudioMessage("PlaybackDone")); };
            _playbackOut.Play();
            IsPlayingTest = true;
            OnStatusMessage?.Invoke(new Localization.StudioMessage("PlaybackStarted"));
        }
        catch (Exception ex) { OnStatusMessage?.Invoke(new Localization.StudioMessage("PlaybackError", ex.Message)); }
    }

    public void StopTestPlayback()
    {
        try
        {
            if (_playbackOut != null) { _playbackOut.Stop(); _playbackOut.Dispose(); _playbackOut = null; }
            _playbackReader?.Dispose(); _playbackReader = null;
            IsPlayingTest = false;
        }
        catch { }
    }

    public bool GetMute()
    {
        // Refreshes the flag from the endpoint before returning the cached value; read errors keep
        // the cached value.
        try { if (_endpointVolume != null) ObserveEndpointMute(_endpointVolume.Mute); } catch { }
        return _captureMuted;
    }

    public bool SetMute(bool mute)
    {
        var endpoint = _endpointVolume;
        if (endpoint == null) return false;
        try
        {
            endpoint.Mute = mute;
            // The value is read back to confirm the change. A confirmed change is passed as
            // explicit, which bypasses the duplicate check. This brings the flag back in line
            // after ReportHardwareMute has changed it without updating _lastEndpointMute.
            bool actual = endpoint.Mute;
            ObserveEndpointMute(actual, actual == mute);
            OnMuteChanged?.Invoke(actual);
            if (actual == mute) return true;
            OnStatusMessage?.Invoke(new Localization.StudioMessage("MuteUnconfirmed"));
        }
        catch (Exception ex) { OnStatusMessage?.Invoke(new Localization.StudioMessage("MuteError", ex.Message)); }
        return false;
    }

    public bool ToggleMute() => SetMute(!GetMute());

    public float GetVolume()
    {
        // Falls back to 1 when there is no endpoint or the read fails.
        try { return _endpointVolume?.MasterVolumeLevelScalar ?? 1f; } catch { return 1f; }
    }

    public void SetVolume(float volume)
    {
        // Clamped to the 0 to 1 scalar range.
        try { if (_endpointVolume != null) _endpointVolume.MasterVolumeLevelScalar = Math.Clamp(volume, 0f, 1f); } catch { }
    }

    private void EndpointVolume_OnVolumeNotification(AudioVolumeNotificationData data)
    {
        ObserveEndpointMute(data.Muted);
        OnMuteChanged?.Invoke(_captureMuted);
        OnVolumeChanged?.Invoke(data.MasterVolume);
    }

    internal void ReportHardwareMute(bool muted)
    {
        // Skips the duplicate check and leaves _lastEndpointMute as it is. A later endpoint report
        // equal to the last one seen is then ignored until the value changes or SetMute forces it.
        lock (_muteStateLock) UpdateCaptureMute(muted);
    }

    private void ObserveEndpointMute(bool muted, bool explicitChange = false)
    {
        lock (_muteStateLock)
        {
            // Repeated reports of the same endpoint value are ignored.
            if (!explicitChange && _lastEndpointMute == muted) return;
            _lastEndpointMute = muted;
            UpdateCaptureMute(muted);
        }
    }

    private void UpdateCaptureMute(bool muted)
    {
        if (_captureMuted == muted) return;
        _captureMuted = muted;
        // Muting drops any queued sidetone audio, so no buffered sound plays after the mute.
        if (muted) _sidetoneBuffer?.ClearBuffer();
    }

    public void Stop()
    {
        // Finishes the test WAV before capture is torn down.
        StopRecordingTest();
        try
        {
            // Unsubscribes before the endpoint reference is dropped.
            if (_endpointVolume != null && _endpointNotification != null)
                _endpointVolume.OnVolumeNotification -= _endpointNotification;
            _endpointVolume = null;
            _endpointNotification = null;
            if (_capture != null) { _capture.StopRecording(); _capture.Dispose(); _capture = null; }
            if (_sidetoneOut != null) { _sidetoneOut.Stop(); _sidetoneOut.Dispose(); _sidetoneOut = null; }
            StopTestPlayback();
            _sidetoneBuffer = null;
            _processedFormat = null;
            lock (_muteStateLock)
            {
                // The next session starts unmuted, with no endpoint value seen yet.
                _lastEndpointMute = null;
                _captureMuted = false;
            }
            // Devices are released here and looked up again on the next Start.
            _currentCaptureDevice?.Dispose();
            _currentCaptureDevice = null;
            _currentRenderDevice?.Dispose();
            _currentRenderDevice = null;
        }
        catch {}
    }

    public void Dispose()
    {
        // Notifications are stopped first, then the session, then the enumerator. The temporary
        // recording is deleted last.
        _deviceNotifications?.Dispose();
        Stop();
        _enumerator.Dispose();
        if (LastTestRecordingPath is { } tempRecording)
        {
            try { File.Delete(tempRecording); }
            catch (IOException) { } // Trwający test/odtwarzanie nadal używa pliku.
            catch (UnauthorizedAccessException) { }
        }
    }
}
