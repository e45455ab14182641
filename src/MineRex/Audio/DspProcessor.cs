/*
 * Shapes interleaved float microphone samples in place, frame by frame: a shared noise gate, then
 * a per-channel cascade of ten peaking EQ sections, then a tanh soft shoulder and a hard clamp to
 * ±1. Input peak and RMS meters are updated after each buffer. Configure sizes the filter bank per
 * channel; the constructor calls it for mono. Configure must be repeated whenever the stream's
 * rate or channel count changes, because Process takes its interleave stride from that bank. One
 * lock covers processing, band changes and response reads, so new coefficients are only applied
 * between buffers.
 */
using System;
using System.Linq;

namespace MineRex.Audio
{
    /// <summary>
    /// Real-time microphone processing: 10-band equalizer, noise gate and soft compressor.
    /// </summary>
    public class DspProcessor
    {
        private float _sampleRate;
        private readonly object _filterLock = new object();
        /// <summary>
        /// One row per channel, each holding one filter per entry of Frequencies. Configure
        /// replaces the whole bank.
        /// </summary>
        private BiQuadFilter[][] _filters = Array.Empty<BiQuadFilter[]>();
        
        public bool EqualizerEnabled { get; set; } = true;
        /// <summary>
        /// Band gains in dB, indexed like Frequencies. A value written straight into this array
        /// reaches the filters only when Configure or SetEqBand next recomputes that band.
        /// </summary>
        public float[] GainsDb { get; } = new float[Frequencies.Length];
        
        public bool NoiseGateEnabled { get; set; } = true;
        public float GateThresholdDb { get; set; } = -42.0f;
        /// <summary>
        /// Gate gain between 0 and 1. It carries over between Process calls, and Configure resets
        /// it to fully open.
        /// </summary>
        private float _gateGain = 1.0f;
        
        public bool CompressorEnabled { get; set; } = true;
        
        public float CurrentPeakDb { get; private set; } = -60f;
        public float CurrentRmsDb { get; private set; } = -60f;
        public bool IsClipping { get; private set; } = false;

        public static readonly float[] Frequencies = { 31, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

        public DspProcessor(float sampleRate = 48000.0f)
        {
            Configure(sampleRate, channels: 1);
        }

        /// <summary>
        /// Applies settings for the negotiated microphone format and resets stream-specific state.
        /// </summary>
        /// <param name="sampleRate">Hardware sampling rate in hertz.</param>
        /// <param name="channels">Channel count from the Windows mix format.</param>
        public void Configure(float sampleRate, int channels)
        {
            // The channel count becomes the frame stride in ProcessFrames, and a stride of zero
            // would never advance.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

            lock (_filterLock)
            {
                _sampleRate = sampleRate;
                // New filter instances replace those of any previous stream, so no per-channel
                // state carries across a reconfigure.
                _filters = new BiQuadFilter[channels][];
                for (int channel = 0; channel < channels; channel++)
                {
                    _filters[channel] = new BiQuadFilter[Frequencies.Length];
                    for (int band = 0; band < Frequencies.Length; band++)
                        _filters[channel][band] = new BiQuadFilter();
                }

                // Coefficients depend on the sample rate, so every band is recomputed from the
                // current GainsDb.
                UpdateFilters();
                _gateGain = 1.0f;
            }
        }

        public void SetEqBand(int bandIndex, float gainDb)
        {
            // Indices outside 0 to 9 are silently ignored.
            if (bandIndex >= 0 && bandIndex < Frequencies.Length)
            {
                lock (_filterLock)
                {
                    GainsDb[bandIndex] = Math.Clamp(gainDb, -12.0f, 12.0f);
                    UpdateBand(bandIndex);
                }
            }
        }

        private void UpdateFilters()
        {
            for (int i = 0; i < Frequencies.Length; i++)
                UpdateBand(i);
        }

        private void UpdateBand(int bandIndex)
        {
            float freq = Frequencies[bandIndex];
            float Q = 1.4f;
            // Bands at or above Nyquist are kept flat. At a 22050 Hz rate, Nyquist is 11025 Hz, so
            // the 16000 Hz band gets 0 dB.
            float gain = (freq < _sampleRate / 2.0f) ? GainsDb[bandIndex] : 0.0f;
            foreach (var channel in _filters)
                channel[bandIndex].SetPeakingEQ(_sampleRate, freq, Q, gain);
        }

        /// <summary>
        /// Calculates the fixed 10-band response without changing live filter state.
        /// </summary>
        /// <param name="response">Destination span whose length determines curve resolution.</param>
        /// <returns>20 kHz or just below Nyquist, whichever is lower.</returns>
        internal double ReadEqualizerResponse(Span<double> response)
        {
            lock (_filterLock)
            {
                // At 48 kHz this gives 20000 Hz. At 32 kHz it gives 15968 Hz.
                double maxFrequency = Math.Min(20_000d, _sampleRate * 0.499d);
                if (!EqualizerEnabled)
                {
                    response.Clear();
                    return maxFrequency;
                }

                for (int i = 0; i < response.Length; i++)
                {
                    // Points are spaced logarithmically from 20 Hz to maxFrequency. With three
                    // points at 48 kHz they land at 20, about 632 and 20000 Hz.
                    double frequency = 20d * Math.Pow(maxFrequency / 20d, i / (double)(response.Length - 1));
                    double omega = 2d * Math.PI * frequency / _sampleRate;
                    var (sinW, cosW) = Math.SinCos(omega);
                    var (sin2W, cos2W) = Math.SinCos(2d * omega);
                    double totalDb = 0d;
                    // Every channel receives identical coefficients from UpdateBand, so channel 0
                    // stands for all. Adding dB values multiplies the cascaded magnitudes.
                    foreach (var filter in _filters[0])
                        totalDb += filter.ResponseDb(cosW, sinW, cos2W, sin2W);
                    response[i] = totalDb;
                }

                return maxFrequency;
            }
        }

        public void Process(float[] buffer, int offset, int count)
        {
            lock (_filterLock)
            {
                ProcessFrames(buffer, offset, count);
            }
        }

        private void ProcessFrames(float[] buffer, int offset, int count)
        {
            // Samples are interleaved and count is in samples. In stereo, offset 0 with count 8
            // visits frames starting at 0, 2, 4 and 6.
            int channelCount = _filters.Length;
            bool eq = EqualizerEnabled;
            bool gate = NoiseGateEnabled;
            bool compress = CompressorEnabled;
            // The default of -42 dB gives about 0.0079 linear.
            float thresholdLinear = MathF.Pow(10f, GateThresholdDb / 20f);
            float gateAttack = Coefficient(0.005f);
            float gateRelease = Coefficient(0.120f);
            float peak = 0;
            double sumSqr = 0;

            for (int frame = offset; frame < offset + count; frame += channelCount)
            {
                // One gate decision serves every channel in the frame; separate gains smear the image.
                float framePeak = 0;
                for (int channel = 0; channel < channelCount; channel++)
                {
                    float inputSample = buffer[frame + channel];
                    framePeak = Math.Max(framePeak, Math.Abs(inputSample));
                    sumSqr += inputSample * inputSample;
                }
                peak = Math.Max(peak, framePeak);

                if (gate)
                {
                    float target = framePeak >= thresholdLinear ? 1f : 0f;
                    // Opening faster than closing keeps noise suppression without clipping word onsets.
                    float step = target > _gateGain ? gateAttack : gateRelease;
                    // One-pole smoothing moves the gain a fraction of the way toward 0 or 1 on
                    // each frame.
                    _gateGain += step * (target - _gateGain);
                }

                for (int channel = 0; channel < channelCount; channel++)
                {
                    int index = frame + channel;
                    float x = buffer[index];

                    if (gate)
                        x *= _gateGain;

                    if (eq)
                    {
                        // Each channel runs through its own filters, lowest band first.
                        foreach (BiQuadFilter filter in _filters[channel])
                            x = filter.Transform(x);
                    }

                    float mag = Math.Abs(x);

                    // A soft shoulder above 70 per cent full scale avoids harsh clipping on close voice levels.
                    if (compress && mag > 0.7f)
                        x = MathF.CopySign(0.7f + 0.3f * MathF.Tanh((mag - 0.7f) / 0.3f), x);

                    // The clamp bounds output when the compressor is off, or when the EQ boosts a
                    // sample that was under 0.7.
                    buffer[index] = Math.Clamp(x, -1f, 1f);
                }
            }

            // The meters use the raw input gathered before the gate and EQ. A floor of 1e-6 keeps
            // silence out of Log10, and the result is then clamped to -60 dB.
            float peakAmp = Math.Max(peak, 0.000001f);
            float dbPeak = 20f * (float)Math.Log10(peakAmp);
            CurrentPeakDb = Math.Clamp(dbPeak, -60f, 0f);

            // Squares from all channels are averaged over count samples. Max guards an empty
            // buffer, which then reads as -60 dB.
            float rms = (float)Math.Sqrt(sumSqr / Math.Max(1, count));
            float dbRms = 20f * (float)Math.Log10(Math.Max(rms, 0.000001f));
            CurrentRmsDb = Math.Clamp(dbRms, -60f, 0f);

            // The threshold of 0.98 is about -0.18 dBFS and is taken on the input peak.
            IsClipping = peak >= 0.98f;
        }

        /// <summary>
        /// Per-frame smoothing factor for a time constant in seconds. At 48 kHz, 5 ms spans 240
        /// frames, giving 1 - e^(-1/240), about 0.0042.
        /// </summary>
        private float Coefficient(float seconds) => 1f - MathF.Exp(-1f / (_sampleRate * seconds));
    }
}
