/*
 * Checks how PellabexDeviceControls serialises device commands as JSON. The effects packet carries
 * only the effects that were given and rejects out-of-range values, and the sidetone command is
 * written to a named pipe. Expected strings are compared exactly after UTF-8 decoding, so key
 * order and number formatting matter.
 */
using System.IO.Pipes;
using System.Text;
using MineRex.Hardware;
using Xunit;

namespace MineRex.Tests;

public class PellabexDeviceControlsTests
{
    /// <summary>
    /// These are the device identity fields that each expected packet embeds for serial B20-7.
    /// </summary>
    private const string Device = "\"VendorId\":\"5013\",\"ProductId\":\"159\",\"Serial\":\"B20-7\"";

    [Fact]
    public void EffectsPacketCarriesOnlyTheSetEffects()
    {
        // The equalizer takes nine values; the eight-value array below is refused.
        double[] equalizer = [-6, -1.5, 0, 0, 0, 0, 0, 2, 6];
        Assert.Equal(
            $"[{{\"Frame\":\"13\",\"Requests\":[{{{Device},\"Transport\":\"USB\",\"Effects\":{{\"Gate\":70,\"Reduction\":2,\"Equalizer\":[-6,-1.5,0,0,0,0,0,2,6]}}}}]}}]",
            Encoding.UTF8.GetString(PellabexDeviceControls.CreateEffectsPacket("B20-7", 70, 2, equalizer)));
        Assert.Equal(
            $"[{{\"Frame\":\"13\",\"Requests\":[{{{Device},\"Transport\":\"USB\",\"Effects\":{{\"Gate\":0}}}}]}}]",
            Encoding.UTF8.GetString(PellabexDeviceControls.CreateEffectsPacket("B20-7", 0, null, null)));
    }

    [Fact]
    public void EffectsPacketRefusesOutOfRangeSettings()
    {
        // Gate must lie within 0–100, and reduction 2 passes while 3 does not. An equalizer value
        // of 6 passes but 6.5 and NaN do not. Passing no effect at all throws ArgumentException.
        Assert.Throws<ArgumentOutOfRangeException>(() => PellabexDeviceControls.CreateEffectsPacket("B20-7", 101, null, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => PellabexDeviceControls.CreateEffectsPacket("B20-7", -1, null, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => PellabexDeviceControls.CreateEffectsPacket("B20-7", null, 3, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => PellabexDeviceControls.CreateEffectsPacket("B20-7", null, null, new double[8]));
        Assert.Throws<ArgumentOutOfRangeException>(() => PellabexDeviceControls.CreateEffectsPacket("B20-7", null, null, [0, 0, 0, 0, 6.5, 0, 0, 0, 0]));
        Assert.Throws<ArgumentOutOfRangeException>(() => PellabexDeviceControls.CreateEffectsPacket("B20-7", null, null, [0, 0, 0, 0, double.NaN, 0, 0, 0, 0]));
        Assert.Throws<ArgumentException>(() => PellabexDeviceControls.CreateEffectsPacket("B20-7", null, null, null));
    }

    [Fact]
    public async Task SidetoneGoesThroughTheAgentPipe()
    {
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => PellabexDeviceControls.SetSidetoneAsync("B20-7", 101, CancellationToken.None));

        // The server must exist before SetSidetoneAsync connects. Starting WaitForConnectionAsync
        // first lets the client connect while the call runs, and ReadToEndAsync returns only once
        // the client closes its end.
        using var agent = new NamedPipeServerStream("GSAgentPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = agent.WaitForConnectionAsync();
        await PellabexDeviceControls.SetSidetoneAsync("B20-7", 40, CancellationToken.None);
        await connected;
        using var reader = new StreamReader(agent);
        Assert.Equal($"[{{\"Frame\":\"6\",\"Requests\":[{{{Device},\"Level\":\"40\"}}]}}]", await reader.ReadToEndAsync());
    }
}
