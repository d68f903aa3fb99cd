/*
 * Keeps equalizer presets in memory: built-ins copied from DefaultPresets, plus custom presets
 * read from one JSON file each in a directory when the object is built. Custom presets are saved,
 * deleted and imported through files named after their Id, using the shared IPC serializer
 * options. Lookups search built-ins before custom presets. One active id is tracked;
 * SetActivePreset updates every IsActive flag and raises ActivePresetChanged.
 */
using System.Text.Json;
using IxdaRia.Core.Constants;
using IxdaRia.Core.IPC;
using IxdaRia.Core.Interfaces;
using IxdaRia.Core.Models;

namespace IxdaRia.Service.Presets;

public class PresetManager : IPresetManager
{
    public static string FlatPresetId => DefaultPresets.Flat.Id;

    private readonly string _presetsDir;
    private readonly List<EqualizerPreset> _builtInPresets;
    private readonly List<EqualizerPreset> _customPresets = new();
    private string? _activePresetId;
    private EventHandler<EqualizerPreset>? _activePresetChanged;

    public event EventHandler<EqualizerPreset>? ActivePresetChanged
    {
        add => _activePresetChanged += value;
        remove => _activePresetChanged -= value;
    }

    public PresetManager(string presetsDir)
    {
        _presetsDir = presetsDir;
        Directory.CreateDirectory(presetsDir);

        _builtInPresets = DefaultPresets.GetAll().ToList();
        LoadCustomPresets();
        // This sets only the id: IsActive flags are left as loaded and no event is raised.
        _activePresetId = DefaultPresets.Flat.Id;
    }

    public IReadOnlyList<EqualizerPreset> GetAllPresets()
    {
        // Each call builds a new list with built-ins first, so callers can change it without
        // touching the stored lists.
        var all = new List<EqualizerPreset>(_builtInPresets);
        all.AddRange(_customPresets);
        return all;
    }

    /// <summary>
    /// Unlike GetAllPresets, this returns the stored list itself.
    /// </summary>
    public IReadOnlyList<EqualizerPreset> GetBuiltInPresets() => _builtInPresets;

    public IReadOnlyList<EqualizerPreset> GetCustomPresets() => _customPresets;

    public EqualizerPreset? GetPreset(string presetId)
    {
        // If a custom preset reuses a built-in's Id, the built-in is returned.
        return _builtInPresets.FirstOrDefault(p => p.Id == presetId) ??
               _customPresets.FirstOrDefault(p => p.Id == presetId);
    }

    public EqualizerPreset? GetActivePreset()
    {
        if (_activePresetId == null) return null;
        return GetPreset(_activePresetId);
    }

    public bool SetActivePreset(string presetId)
    {
        var preset = GetPreset(presetId);
        if (preset == null) return false;

        _activePresetId = presetId;

        // Update isActive flags
        foreach (var p in _builtInPresets)
            p.IsActive = p.Id == presetId;
        foreach (var p in _customPresets)
            p.IsActive = p.Id == presetId;

        // The event fires even when the preset was already active.
        _activePresetChanged?.Invoke(this, preset);
        return true;
    }

    public void SavePreset(EqualizerPreset preset)
    {
        preset.IsBuiltIn = false;
        preset.ModifiedAt = DateTime.UtcNow;

        // A matching Id replaces the entry at its old position; a new Id is appended.
        var idx = _customPresets.FindIndex(p => p.Id == preset.Id);
        if (idx >= 0)
            _customPresets[idx] = preset;
        else
            _customPresets.Add(preset);

        SavePresetToFile(preset);
    }

    public bool DeletePreset(string presetId)
    {
        var preset = _customPresets.FirstOrDefault(p => p.Id == presetId);
        if (preset == null || preset.IsBuiltIn)
            return false;

        _customPresets.Remove(preset);

        var filePath = GetPresetFilePath(presetId);
        if (filePath != null && File.Exists(filePath))
            File.Delete(filePath);

        // Flat is a built-in, so this call finds it, clears the flags and raises the change event.
        if (_activePresetId == presetId)
            SetActivePreset(DefaultPresets.Flat.Id);

        return true;
    }

    public bool ExportPreset(string presetId, string filePath)
    {
        var preset = GetPreset(presetId);
        if (preset == null) return false;

        try
        {
            var json = JsonSerializer.Serialize(preset, IpcMessage.Options);
            File.WriteAllText(filePath, json);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public EqualizerPreset? ImportPreset(string filePath)
    {
        try
        {
            var json = File.ReadAllText(filePath);
            var preset = JsonSerializer.Deserialize<EqualizerPreset>(json, IpcMessage.Options);
            if (preset == null) return null;

            // A fresh id keeps an import from replacing an existing preset. The "N" format gives
            // 32 hex digits with no hyphens.
            preset.Id = Guid.NewGuid().ToString("N");
            preset.IsBuiltIn = false;
            preset.CreatedAt = DateTime.UtcNow;
            preset.ModifiedAt = DateTime.UtcNow;

            // An exception from the file write lands in the catch below, so the method returns
            // null. The preset has already been added to the in-memory list by then.
            SavePreset(preset);
            return preset;
        }
        catch
        {
            return null;
        }
    }

    private void LoadCustomPresets()
    {
        try
        {
            // Only the directory listing is covered by the outer catch. The inner catch skips just
            // the one unreadable file. Each preset keeps the Id stored inside its JSON, whatever
            // the file name.
            foreach (var file in Directory.GetFiles(_presetsDir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var preset = JsonSerializer.Deserialize<EqualizerPreset>(json, IpcMessage.Options);
                    if (preset != null)
                    {
                        preset.IsBuiltIn = false;
                        _customPresets.Add(preset);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>Writes the preset's file; a failed write throws, so the caller reports it.</summary>
    private void SavePresetToFile(EqualizerPreset preset)
    {
        var filePath = GetPresetFilePath(preset.Id);
        // A null path means the id was rejected, so nothing is written and no error is raised.
        if (filePath == null) return;
        var json = JsonSerializer.Serialize(preset, IpcMessage.Options);
        File.WriteAllText(filePath, json);
    }

    private string? GetPresetFilePath(string presetId)
    {
        var baseDir = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(string.IsNullOrEmpty(_presetsDir) ? "." : _presetsDir));
        // Path.GetFullPath resolves any ".." parts in the id before the check below.
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, presetId + ".json"));
        var parentDir = Path.GetDirectoryName(fullPath);
        // Only a file whose parent is exactly the presets directory is accepted. For example, the
        // id "x" maps to "<dir>/x.json". The id "a/b" gives the parent "<dir>/a", so it returns
        // null.
        if (parentDir == null ||
            !string.Equals(Path.TrimEndingDirectorySeparator(parentDir), baseDir, StringComparison.Ordinal))
            return null;
        return fullPath;
    }
}
