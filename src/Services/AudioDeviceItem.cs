/*
 * Holds one listed audio device's identifier, display name and B20 flag.
 */
namespace MineRex.Audio;

public class AudioDeviceItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsPellabexB20 { get; set; }
}
