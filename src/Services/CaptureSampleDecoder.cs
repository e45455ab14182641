/*
 * Maps a capture WaveFormat to one of four supported sample layouts and converts raw little-endian
 * bytes in that layout to float samples, nominally between -1 and 1. GetFormat is called once per
 * session, and Decode is called on every captured buffer.
 */
using System.Buffers.Binary;
using NAudio.Wave;

namespace MineRex.Audio;

internal static class CaptureSampleDecoder
{
    public static CaptureSampleFormat GetFormat(WaveFormat format)
    {
        // Extensible formats are reduced to their plain equivalent so the encoding check works on
        // them too.
        var standard = format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format;
        return standard.Encoding switch
        {
            WaveFormatEncoding.Pcm when standard.BitsPerSample == 16 => CaptureSampleFormat.Pcm16,
            WaveFormatEncoding.Pcm when standard.BitsPerSample == 24 => CaptureSampleFormat.Pcm24,
            WaveFormatEncoding.Pcm when standard.BitsPerSample == 32 => CaptureSampleFormat.Pcm32,
            WaveFormatEncoding.IeeeFloat when standard.BitsPerSample == 32 => CaptureSampleFormat.Float32,
            _ => throw new NotSupportedException($"Nieobsługiwany format wejścia: {format}")
        };
    }

    /// <summary>
    /// The number of samples decoded is output.Length, so input must hold at least output.Length
    /// times the sample width in bytes.
    /// </summary>
    public static void Decode(CaptureSampleFormat format, ReadOnlySpan<byte> input, Span<float> output)
    {
        int bytesPerSample = format switch
        {
            CaptureSampleFormat.Pcm16 => 2,
            CaptureSampleFormat.Pcm24 => 3,
            _ => 4
        };

        for (int i = 0; i < output.Length; i++)
        {
            ReadOnlySpan<byte> sample = input.Slice(i * bytesPerSample, bytesPerSample);
            output[i] = format switch
            {
                CaptureSampleFormat.Pcm16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                CaptureSampleFormat.Pcm24 => ((sample[0] | (sample[1] << 8) | ((sbyte)sample[2] << 16)) / 8388608f),
                CaptureSampleFormat.Pcm32 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648f,
                CaptureSampleFormat.Float32 => BinaryPrimitives.ReadSingleLittleEndian(sample),
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            };
            // NaN or infinite float input is replaced with 0 so it cannot reach the DSP.
            if (!float.IsFinite(output[i])) output[i] = 0f;
        }
    }
}
