namespace IxdaRia.Core.Models;

/// <summary>
/// Preset category classification.
/// </summary>
public enum PresetCategory
{
    Flat,
    Music,
    Gaming,
    Movie,
    Voice,
    Streaming,
    Loudness,
    Custom
}
