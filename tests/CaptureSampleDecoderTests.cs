/*
 * Checks how CaptureSampleDecoder maps NAudio wave formats to sample formats, and how Decode turns
 * little-endian bytes into floats scaled so the most negative integer becomes -1.
 */
using MineRex.Audio;
using NAudio.Wave;
using Xunit;

namespace MineRex.Tests;

public class CaptureSampleDecoderTests
{
    [Fact]
    public void FormatsAreRecognised()
    {
        Assert.Equal(CaptureSampleFormat.Pcm16, CaptureSampleDecoder.GetFormat(new WaveFormat(48000, 16, 1)));
        Assert.Equal(CaptureSampleFormat.Pcm24, CaptureSampleDecoder.GetFormat(new WaveFormat(48000, 24, 2)));
        Assert.Equal(CaptureSampleFormat.Pcm32, CaptureSampleDecoder.GetFormat(new WaveFormat(48000, 32, 2)));
        Assert.Equal(CaptureSampleFormat.Float32, CaptureSampleDecoder.GetFormat(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
        // An extensible header with 24 bits must resolve to the same format as the plain 24-bit
        // one.
        Assert.Equal(CaptureSampleFormat.Pcm24, CaptureSampleDecoder.GetFormat(new WaveFormatExtensible(48000, 24, 2)));
        // 8-bit PCM is not among the handled formats and must throw.
        Assert.Throws<NotSupportedException>(() => CaptureSampleDecoder.GetFormat(new WaveFormat(8000, 8, 1)));
    }

    [Fact]
    public void SamplesDecodeToFullScale()
    {
        var output = new float[2];
        // 0x8000 read little-endian is -32768, giving -1, and 0x4000 is 16384, giving 0.5, so the
        // divisor is 32768.
        CaptureSampleDecoder.Decode(CaptureSampleFormat.Pcm16, new byte[] { 0x00, 0x80, 0x00, 0x40 }, output);
        Assert.Equal(new[] { -1f, 0.5f }, output);

        CaptureSampleDecoder.Decode(CaptureSampleFormat.Pcm24, new byte[] { 0x00, 0x00, 0x80, 0xFF, 0xFF, 0xFF }, output);
        Assert.Equal(new[] { -1f, -1f / 8388608 }, output);

        CaptureSampleDecoder.Decode(CaptureSampleFormat.Pcm32, BitConverter.GetBytes(int.MinValue).Concat(BitConverter.GetBytes(1 << 30)).ToArray(), output);
        Assert.Equal(new[] { -1f, 0.5f }, output);

        // NaN is expected to come out as 0, while ordinary floats pass through unchanged.
        CaptureSampleDecoder.Decode(CaptureSampleFormat.Float32, BitConverter.GetBytes(float.NaN).Concat(BitConverter.GetBytes(-0.25f)).ToArray(), output);
        Assert.Equal(new[] { 0f, -0.25f }, output);
    }
}
