// Stand-in for Windows Core Audio (NAudio.Wasapi): render endpoints read from a JSON file,
// endpoints.json beside this assembly or the file that IXDARIA_ENDPOINTS names.
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

internal sealed record Endpoint(string Id, string Name, DeviceState State, bool IsDefault, int SampleRate = 48000, int Channels = 2, string[]? Processes = null)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public static List<Endpoint> Load()
    {
        var path = Environment.GetEnvironmentVariable("IXDARIA_ENDPOINTS")
            ?? Path.Combine(Path.GetDirectoryName(typeof(Endpoint).Assembly.Location)!, "endpoints.json");
        return JsonSerializer.Deserialize<List<Endpoint>>(File.ReadAllText(path), Options) ?? [];
    }
}

public class MMDeviceEnumerator : IDisposable
{
    private readonly List<MMDevice> _devices = Endpoint.Load().Select(e => new MMDevice(e)).ToList();

    /// <summary>
    /// DataFlow.All gives no devices in this stub, whereas Windows lists render endpoints under All
    /// too.
    /// </summary>
    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
        new(_devices.Where(d => dataFlow == DataFlow.Render && (d.State & dwStateMask) != 0).ToList());

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        _devices.FirstOrDefault(d => dataFlow == DataFlow.Render && d.Endpoint.IsDefault) ?? throw NotFound();

    public MMDevice GetDevice(string id) => _devices.FirstOrDefault(d => d.ID == id) ?? throw NotFound();

    // The stand-in's default endpoint never changes while it runs, so no client is ever notified.
    public int RegisterEndpointNotificationCallback(IMMNotificationClient client) => 0;

    public int UnregisterEndpointNotificationCallback(IMMNotificationClient client) => 0;

    public void Dispose() => _devices.Clear();

    private static COMException NotFound() => new("Element not found.", unchecked((int)0x80070490));
}

public class MMDeviceCollection(List<MMDevice> devices) : IEnumerable<MMDevice>
{
    public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDevice : IDisposable
{
    private AudioSessionManager? _sessionManager;

    internal MMDevice(Endpoint endpoint) => Endpoint = endpoint;

    internal Endpoint Endpoint { get; }
    public string ID => Endpoint.Id;
    public string FriendlyName => Endpoint.Name;
    public DeviceState State => Endpoint.State;
    public AudioClient AudioClient => new(WaveFormat.CreateIeeeFloatWaveFormat(Endpoint.SampleRate, Endpoint.Channels));
    public AudioSessionManager AudioSessionManager => _sessionManager ??= new AudioSessionManager(Endpoint.Processes ?? []);

    public override string ToString() => FriendlyName;

    // The stand-in hands out one shared instance per endpoint, so there is nothing to release.
    public void Dispose() { }
}

public class AudioClient(WaveFormat mixFormat) : IDisposable
{
    public WaveFormat MixFormat { get; } = mixFormat;

    public void Dispose() { }
}
