using IxdaRia.Core.Models;

namespace IxdaRia.Core.Interfaces;

/// <summary>
/// Interface for preset management.
/// </summary>
public interface IPresetManager
{
    /// <summary>
    /// Gets all available presets.
    /// </summary>
    IReadOnlyList<EqualizerPreset> GetAllPresets();

    /// <summary>
    /// Gets built-in presets.
    /// </summary>
    IReadOnlyList<EqualizerPreset> GetBuiltInPresets();

    /// <summary>
    /// Gets custom/user presets.
    /// </summary>
    IReadOnlyList<EqualizerPreset> GetCustomPresets();

    /// <summary>
    /// Gets a preset by ID.
    /// </summary>
    EqualizerPreset? GetPreset(string presetId);

    /// <summary>
    /// Gets the currently active preset.
    /// </summary>
    EqualizerPreset GetActivePreset();

    /// <summary>
    /// Sets the active preset.
    /// </summary>
    bool SetActivePreset(string presetId);

    /// <summary>
    /// Saves a custom preset.
    /// </summary>
    void SavePreset(EqualizerPreset preset);

    /// <summary>
    /// Deletes a custom preset.
    /// </summary>
    bool DeletePreset(string presetId);

    /// <summary>
    /// Exports a preset to a file.
    /// </summary>
    bool ExportPreset(string presetId, string filePath);

    /// <summary>
    /// Imports a preset from a file.
    /// </summary>
    EqualizerPreset? ImportPreset(string filePath);

    /// <summary>
    /// Event raised when active preset changes.
    /// </summary>
    event EventHandler<EqualizerPreset>? ActivePresetChanged;
}
