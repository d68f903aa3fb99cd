using System.Text.Json;
using System.Text.Json.Serialization;
using IxdaRia.Core.Models;

namespace IxdaRia.Core.IPC;

/// <summary>
/// Enumerates valid IPC command identifiers for inter-process communication.
/// </summary>
public enum IpcCommand
{
    Ping,
    GetVolume,
    SetVolume,
    GetMute,
    SetMute,
    GetEqBandCount,
    GetBandGain,
    SetBandGain,
    SetBandGains,        // Mock-mode batch: set all bands at once
    ResetEq,
    GetLoudness,
    GetMusicLoudness,
    GetMusicGain,
    SetBassRedirectionGain,
    GetAudioLevel,       // Returns real-time audio level data for VU meter
    ListDevices,         // Lists all active audio output devices
    SetDefaultDevice,    // Rev. 1.8: changes default audio output device
    GetEqState,          // Returns current EQ state (type, bands, preset) for mode switching
    GetLoudnessConfig,   // Returns enhancement state (bass, clarity, spatial, etc.)
    SetLoudnessConfig,   // Sets all 5 enhancement parameters
    ListSessions,        // Lists all audio sessions with levels and gains
    SetSessionVolume,    // Set session master volume
    SetSessionMute,      // Set session mute state
    GetSessionGains,     // Get per-session gain values (bass, clarity, etc.)
    SetSessionGains,     // Set per-session gain values (bass, clarity, etc.)
    SetSessionEqBand,    // Set single EQ band gain for a session
    SetSessionEqBands,   // Set all 10 EQ bands at once for a session
    ResetSessionEq,      // Reset session EQ to flat
    GetMusicMode,        // Returns music mode state (split vs unified)
    SetMusicMode,        // Toggle music mode (split vs unified)
    IsSupported          // Check if DLL/driver supports a given feature
}

/// <summary>
/// Source-generated JSON serialization context for IPC messages, responses and related model types.
/// Property names are written as declared (PascalCase).
/// </summary>
[JsonSerializable(typeof(IpcMessage))]
[JsonSerializable(typeof(IpcResponse))]
[JsonSerializable(typeof(AudioEnhancementSettings))]
[JsonSerializable(typeof(EqualizerPreset))]
[JsonSerializable(typeof(List<EqualizerPreset>))]
[JsonSerializable(typeof(List<EqualizerBand>))]
[JsonSerializable(typeof(List<AudioSessionInfo>))]
[JsonSerializable(typeof(List<AudioDeviceInfo>))]
[JsonSerializable(typeof(Dictionary<string, EqualizerPreset>))]
[JsonSerializable(typeof(Dictionary<string, DateTime>))]
[JsonSerializable(typeof(AudioDeviceInfo))]
[JsonSerializable(typeof(DeviceProfile))]
[JsonSerializable(typeof(AudioLevelData))]
[JsonSerializable(typeof(BandGainPayload))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(float))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(uint))]
internal partial class IpcJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Represents a single message sent to the audio helper process.
/// </summary>
public class IpcMessage
{
    public string MessageId { get; set; } = Guid.NewGuid().ToString();
    public IpcCommand Command { get; set; }
    public string? Payload { get; set; }
    public uint TargetProcessId { get; set; } = 0; // 0 means Master Output

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Represents a response from the audio enhancement service.
/// </summary>
public class IpcResponse
{
    /// <summary>
    /// Gets or sets the ID of the original request message.
    /// </summary>
    public string MessageId { get; set; } = null!;

    /// <summary>
    /// Gets or sets a value indicating whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets the error message if the operation failed.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Gets or sets the response payload.
    /// </summary>
    public string? Payload { get; set; }

    /// <summary>
    /// Gets or sets the timestamp of the response.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
