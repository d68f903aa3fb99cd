using IxdaRia.Core.Constants;

namespace Resources;

/// <summary>Strings of the service's command handler.</summary>
internal static class StringTable
{
    /// <summary>Key of the global entry in ProcessPresets and ProcessLiveStates.</summary>
    public static string GetString6() => ProcessState.DefaultKey;

    /// <summary>
    /// Id of the Flat preset, the fallback when the active preset is deleted.
    /// </summary>
    public static string GetString8() => DefaultPresets.Flat.Id;

    public static string GetString62() => DefaultPresets.Flat.Name;

    /// <summary>
    /// This is a prefix; the command name is appended after the trailing space.
    /// </summary>
    public static string GetString31() => "Unknown command: ";

    /// <summary>Id of a stored live state (the EQ as it was left, not a saved preset).</summary>
    public static string GetString35() => "live-state";

    public static string GetString37() => "No audio pipeline for the target process.";

    public static string GetString40() => "Enhancements applied to all programs that follow the global settings";

    /// <summary>
    /// {ProcessId} is a named placeholder that the caller fills in.
    /// </summary>
    public static string GetString41() => "Enhancements applied to process {ProcessId}";

    public static string GetString42() => "Missing device ID.";

    public static string GetString43() => "Device not found.";

    public static string GetString46() => "Failed to save preset.";
}
