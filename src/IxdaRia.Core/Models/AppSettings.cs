/*
 * Holds the application's persisted preferences, with defaults that take effect for any property
 * not supplied. It covers startup and tray behaviour, theme, performance, equalizer, logging and
 * window geometry, plus per-process maps.
 */
namespace IxdaRia.Core.Models;

public class AppSettings
{
    public bool StartWithWindows { get; set; }
    public bool LaunchMinimized { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool CloseToTray { get; set; } = true;

    public string Theme { get; set; } = "Dark";
    public string AccentColor { get; set; } = "#7C3AED";

    public string PerformanceMode { get; set; } = "Balanced";
    public int BufferSizeMs { get; set; } = 10;
    public int VisualizerRefreshRate { get; set; } = 30;

    public string EqualizerMode { get; set; } = "10Band";
    public bool AutoDeviceProfiles { get; set; } = true;

    public bool DeviceMonitoring { get; set; } = true;

    public string LastPresetId { get; set; } = string.Empty;
    public string LastDeviceId { get; set; } = string.Empty;

    /// <summary>
    /// The three process maps are keyed by strings and start empty rather than null, so lookups and
    /// inserts need no null check.
    /// </summary>
    public Dictionary<string, string> ProcessPresets { get; set; } = new();
    public Dictionary<string, EqualizerPreset> ProcessLiveStates { get; set; } = new();
    public Dictionary<string, DateTime> ProcessLastSeen { get; set; } = new();

    public bool IsBypassed { get; set; }
    public bool AudioEngineLogging { get; set; }
    public string LogLevel { get; set; } = "Information";
    public int MaxLogFileSizeMb { get; set; } = 50;
    public int MaxLogFiles { get; set; } = 5;
    public bool TelemetryEnabled { get; set; }

    /// <summary>
    /// NaN is unequal to every value, itself included, so code that tests whether a position was
    /// stored must use double.IsNaN rather than ==.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 900;
    public double WindowHeight { get; set; } = 650;
}
