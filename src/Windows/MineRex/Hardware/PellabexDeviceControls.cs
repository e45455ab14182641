/*
 * Finds the serial of a USB audio device from a capture endpoint and sends it control messages
 * over a local named pipe. FindSerial walks the Windows device tree upward from the endpoint. The
 * Set and Request methods build anonymous objects that JsonSerializer writes as a one-element JSON
 * array, and SendAsync sends those bytes without reading a reply. HasEndpointEffects separately
 * checks the registry for an enabled effects entry naming a fixed class id.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32;

namespace MineRex.Hardware;

internal static class PellabexDeviceControls
{
    private const string B20DevicePrefix = @"USB\VID_1395&PID_009F\";
    private const string VendorId = "5013";
    private const string ProductId = "159";
    /// <summary>
    /// Drops null properties, so unset effect fields are left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions OmitUnset = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private const string PellabexApoClassId = "{27201018-29C6-446A-9308-AA97260FEED1}";
    private const string DisableEffectsProperty = "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5";

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNode(out uint node, string instanceId, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID(uint node, StringBuilder instanceId, int capacity, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint node, uint flags);

    /// <summary>
    /// Walks up from the capture endpoint's device node to the B20 USB node and returns the
    /// serial taken from its instance id.
    /// </summary>
    public static string? FindSerial(string captureId)
    {
        const string prefix = "SWD\\MMDEVAPI\\";
        uint node;
        // Endpoint ids become device instance ids with this prefix. An empty id or a failed lookup
        // returns null.
        if (string.IsNullOrWhiteSpace(captureId) || CM_Locate_DevNode(out node, prefix + captureId, 0) != 0) return null;

        var buffer = new StringBuilder(256);
        // Climbs at most twelve levels. A failed id read still moves on to the parent, and the
        // loop stops when there is no parent.
        for (var depth = 0; depth < 12; depth++)
        {
            buffer.Clear();
            if (CM_Get_Device_ID(node, buffer, buffer.Capacity, 0) == 0)
            {
                var instance = buffer.ToString();
                if (instance.StartsWith(B20DevicePrefix, StringComparison.OrdinalIgnoreCase))
                    return instance[B20DevicePrefix.Length..] is { Length: > 0 } serial ? serial : null;
            }
            if (CM_Get_Parent(out node, node, 0) != 0) break;
        }
        return null;
    }

    public static Task SetSidetoneAsync(string serial, int level, CancellationToken cancellation)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(level);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(level, 100);
        // The level, 0 to 100, is sent as invariant text, so 75 is always "75".
        var request = new { VendorId, ProductId, Serial = serial, Level = level.ToString(CultureInfo.InvariantCulture) };
        return SendAsync(new { Frame = "6", Requests = new[] { request } }, cancellation);
    }

    public static Task SetEffectsAsync(
        string serial, int? gate, int? reduction, double[]? equalizer, CancellationToken cancellation)
        => SendAsync(CreateEffectsPacket(serial, gate, reduction, equalizer), cancellation);

    internal static byte[] CreateEffectsPacket(string serial, int? gate, int? reduction, double[]? equalizer)
    {
        // Accepts a gate from 0 to 100, a reduction from 0 to 2, and exactly nine finite equalizer
        // gains within plus or minus 6. Each null argument is left out of the packet.
        if (gate is < 0 or > 100 || reduction is < 0 or > 2
            || equalizer is not null && equalizer.Length != 9
                || (equalizer is not null && equalizer.Any(
                    gain => !double.IsFinite(gain) || gain is < -6 or > 6)))
            throw new ArgumentOutOfRangeException(nameof(equalizer), "Unsupported PELLABEX effect settings.");
        if (gate == null && reduction == null && equalizer == null)
            throw new ArgumentException("Select at least one effect to send.");

        var request = new
        {
            VendorId,
            ProductId,
            Serial = serial,
            Transport = "USB",
            Effects = new { Gate = gate, Reduction = reduction, Equalizer = equalizer }
        };
        var call = new { Frame = "13", Requests = new[] { request } };
        return JsonSerializer.SerializeToUtf8Bytes(new[] { call }, OmitUnset);
    }

    public static Task RequestDevicesAsync(CancellationToken cancellation)
    {
        var call = new { Frame = "1", Requests = (object?)null };
        // keepNull writes Requests as an explicit null instead of dropping it.
        return SendAsync(call, cancellation, keepNull: true);
    }

    public static bool HasEndpointEffects(string captureId)
    {
        var separator = captureId.LastIndexOf('{');
        // The endpoint GUID is the trailing braced part of the capture id. Re-formatted with
        // braces, it names the endpoint's registry key.
        if (separator < 0 || !Guid.TryParse(captureId[separator..], out var endpoint)) return false;

        using var properties = Registry.LocalMachine.OpenSubKey(
            $@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture\{endpoint:B}\FxProperties");
        // A nonzero value of the disable property means effects are off, whatever class ids are
        // listed.
        if (properties?.GetValue(DisableEffectsProperty) is int disabled && disabled != 0) return false;

        // A missing key leaves properties null, which yields false.
        return properties?.GetValueNames().Any(key =>
            properties.GetValue(key) is string value
            && value.Equals(PellabexApoClassId, StringComparison.OrdinalIgnoreCase)) == true;
    }

    private static Task SendAsync<T>(T request, CancellationToken cancellation, bool keepNull = false)
        => SendAsync(JsonSerializer.SerializeToUtf8Bytes(new[] { request }, keepNull ? null : OmitUnset), cancellation);

    private static async Task SendAsync(byte[] bytes, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The two-second limit covers connecting, writing and flushing together, and the caller's
        // token can still cancel sooner. Either way an OperationCanceledException surfaces.
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        using var pipe = new NamedPipeClientStream(".", "GSAgentPipe", PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
        await pipe.WriteAsync(bytes, deadline.Token).ConfigureAwait(false);
        await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
    }

}
