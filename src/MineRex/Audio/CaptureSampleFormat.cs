/*
 * Enumerates four capture sample formats: three PCM widths and one float.
 */
namespace MineRex.Audio
{
    internal enum CaptureSampleFormat
    {
        Pcm16,
        Pcm24,
        Pcm32,
        Float32
    }
}
