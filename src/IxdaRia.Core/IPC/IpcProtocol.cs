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
    SetBandGains,        // Sets all bands at once
    ResetEq,
    GetLoudness,
    GetMusicLoudness,
    GetMusicGain,
    SetBassRedirectionGain,
    GetAudioLevel,       // Returns real-time audio level data for VU meter
    ListDevices,         // Lists all active audio output devices
    SetDefaultDevice,    // Changes the default audio output device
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
    IsSupported,         // Check if DLL/driver supports a given feature
    GetStatus,
    GetActiveDevice,
    SetPreset,
    SetAllBands,
    SetMasterGain,
    SetBypass,
    SetEnhancements,
    ResetProcessToGlobal,
    ResetToFlat,
    GetDevices,
    SetOutputDevice,
    GetPresets,
    SavePreset,
    UpdatePreset,
    DeletePreset,
    CreateCustomPreset,
    SaveCustomPreset,
    GetLevels,
    GetSettings,
    UpdateSettings,
    RestartAudio,
    GetAudioSessions,
    ShutdownService,
    RestorePreset,
    SetActivePreset
}
