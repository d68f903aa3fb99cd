using System;
using System.Collections.Generic;

namespace IxdaRia.Core.Models;

public enum AudioDeviceType { Output, Input }

public class AudioDeviceInfo
{
    public string Name { get; set; } = "";
    public string FriendlyName { get; set; } = "";
    public AudioDeviceType Type { get; set; }
    public string? IpcPipeName { get; set; }
    public float Volume { get; set; }
    public bool Muted { get; set; }
}

public class DeviceProfile
{
    /// <summary>Normalized MMDeviceId (GUID#Endpoint).</summary>
    public string DeviceId { get; set; } = "";
    /// <summary>Human readable friendly name captured when profile saved (helps across changes).</summary>
    public string FriendlyName { get; set; } = "";
    public Dictionary<string, EqualizerPreset> Presets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? ActivePresetName { get; set; }
    public DateTime LastUsed { get; set; } = DateTime.UtcNow;
    public bool AutoApply { get; set; } = true;
}

public class AudioLevelData
{
    public float LeftLevel { get; set; }
    public float RightLevel { get; set; }
    public bool IsClipping { get; set; }
}

public class BandGainPayload
{
    public int Band { get; set; }
    public float Gain { get; set; }
}

public class AppSettings
{
    public string DefaultPreset { get; set; } = "None";
    public bool AutoApply { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public int UpdateInterval { get; set; } = 200;
    public bool EnableDebugLogging { get; set; }
    public int LogRetentionDays { get; set; } = 10;
    public long MaxLogFileSizeMb { get; set; } = 10;
}
