/*
 * Exercises DspProcessor at 48 kHz, starting each test from Plain, where gate, compressor and
 * equalizer are all off, and switching on one stage. Process works in place, so results are read
 * back from the same array.
 */
using MineRex.Audio;
using Xunit;

namespace MineRex.Tests;

public class DspProcessorTests
{
    private static DspProcessor Plain() => new(48000)
    {
        NoiseGateEnabled = false,
        CompressorEnabled = false,
        EqualizerEnabled = false
    };

    private static float[] Sine(float frequency, float amplitude, int count = 24000)
        => Enumerable.Range(0, count).Select(i => amplitude * MathF.Sin(2 * MathF.PI * frequency * i / 48000f)).ToArray();

    /// <summary>
    /// This is the RMS from index from onward, so the filter's start-up transient can be left out.
    /// </summary>
    private static float Rms(float[] samples, int from)
        => MathF.Sqrt(samples.Skip(from).Sum(x => x * x) / (samples.Length - from));

    [Fact]
    public void BoostedBandMakesItsToneLouder()
    {
        var dsp = Plain();
        dsp.EqualizerEnabled = true;
        dsp.SetEqBand(5, 12f);
        var tone = Sine(1000, 0.05f);
        dsp.Process(tone, 0, tone.Length);
        // A 12 dB boost is about 3.98 times in amplitude. A sine's RMS is its amplitude over √2,
        // so the ratio should sit near 4.
        Assert.InRange(Rms(tone, 12000) / (0.05f / MathF.Sqrt(2)), 3.5f, 4.5f);
    }

    [Fact]
    public void GateClosesUnderThresholdAndOpensForTheWholeFrame()
    {
        var dsp = Plain();
        dsp.NoiseGateEnabled = true;
        var hiss = Enumerable.Repeat(0.002f, 48000).ToArray();
        dsp.Process(hiss, 0, hiss.Length);
        Assert.True(hiss[^1] < 0.00001f);

        var voice = Sine(440, 0.3f);
        dsp.Process(voice, 0, voice.Length);
        Assert.InRange(voice.Skip(12000).Max(), 0.29f, 0.3f);

        // With two interleaved channels, the loud left channel holds the gate open. The quiet
        // right samples then pass unchanged, because the gate opens for the whole frame.
        dsp.Configure(48000, 2);
        var stereo = new float[4800];
        for (var i = 0; i < stereo.Length; i += 2) (stereo[i], stereo[i + 1]) = (0.3f, 0.002f);
        dsp.Process(stereo, 0, stereo.Length);
        Assert.Equal(0.002f, stereo[^1], 4);
    }

    [Fact]
    public void CompressorBendsOnlyAboveTheShoulder()
    {
        var dsp = Plain();
        dsp.CompressorEnabled = true;
        var samples = new[] { 0.5f, 0.9f, -0.9f, 1f };
        dsp.Process(samples, 0, samples.Length);
        // 0.9 exceeds the 0.7 shoulder by 0.2, and that excess is squashed by tanh over the
        // remaining 0.3 of headroom. -0.9 mirrors it.
        var bent = 0.7f + 0.3f * MathF.Tanh(0.2f / 0.3f);
        Assert.Equal(new[] { 0.5f, bent, -bent, 0.7f + 0.3f * MathF.Tanh(1f) }, samples);
    }

    [Fact]
    public void MetersReportPeakRmsAndClipping()
    {
        var dsp = Plain();
        var half = Enumerable.Repeat(0.5f, 480).ToArray();
        dsp.Process(half, 0, half.Length);
        // 20·log10(0.5) ≈ -6.02 dB, and a constant signal has equal peak and RMS.
        Assert.Equal(-6.02f, dsp.CurrentPeakDb, 2);
        Assert.Equal(-6.02f, dsp.CurrentRmsDb, 2);
        Assert.False(dsp.IsClipping);

        var loud = new[] { 0f, 0.99f, -0.1f };
        dsp.Process(loud, 0, loud.Length);
        Assert.True(dsp.IsClipping);

        var silence = new float[480];
        dsp.Process(silence, 0, silence.Length);
        // Zero input is reported as -60 dB rather than negative infinity.
        Assert.Equal(-60f, dsp.CurrentPeakDb);
        Assert.Equal(-60f, dsp.CurrentRmsDb);
    }

    [Fact]
    public void SetEqBandClampsAndIgnoresBadIndex()
    {
        var dsp = Plain();
        dsp.SetEqBand(0, 20f);
        dsp.SetEqBand(9, -20f);
        dsp.SetEqBand(10, 5f);
        dsp.SetEqBand(-1, 5f);
        Assert.Equal(new[] { 12f, 0, 0, 0, 0, 0, 0, 0, 0, -12f }, dsp.GainsDb);
    }

    [Fact]
    public void ResponsePeaksAtTheBoostedBandAndIsFlatWhenOff()
    {
        var dsp = Plain();
        dsp.EqualizerEnabled = true;
        dsp.SetEqBand(6, 9f);
        var response = new double[200];
        var top = dsp.ReadEqualizerResponse(response);
        Assert.Equal(20000d, top);
        var peak = Array.IndexOf(response, response.Max());
        // Bins are spaced logarithmically from 20 Hz up to the returned top. Index peak out of 199
        // therefore maps to 20·(top/20)^(peak/199) Hz, and band 6 should land near 2 kHz.
        Assert.InRange(20d * Math.Pow(top / 20d, peak / 199d), 1800d, 2200d);
        Assert.InRange(response[peak], 8.5d, 9.1d);

        dsp.EqualizerEnabled = false;
        dsp.ReadEqualizerResponse(response);
        Assert.All(response, value => Assert.Equal(0d, value));
    }
}
