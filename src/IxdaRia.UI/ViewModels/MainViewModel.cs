using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdaRia.Core.IPC;
using IxdaRia.Core.Models;
using IxdaRia.UI.Services;

namespace IxdaRia.UI.ViewModels;

/// <summary>
/// State of the control panel. Every command goes to the background service through <see cref="ServiceClient"/>.
/// </summary>
public partial class MainViewModel(ServiceClient serviceClient) : ObservableObject
{
    [ObservableProperty]
    private bool _isBypassed;

    [ObservableProperty]
    private bool _isMuted;

    [ObservableProperty]
    private string _activePresetName = string.Empty;

    /// <summary>Process that preset commands act on; 0 means all programs.</summary>
    [ObservableProperty]
    private uint _selectedProgramId;

    public ObservableCollection<EqualizerPreset> Presets { get; } = [];

    /// <summary>Programs playing audio, after an "All programs" entry with process id 0.</summary>
    public ObservableCollection<AudioSessionInfo> ActivePrograms { get; } = [];

    /// <summary>Loads the presets, the programs playing audio and the active preset's name from the service.</summary>
    public async Task LoadAsync()
    {
        // The lists are cleared before the awaits, so they stay empty until the service answers. A
        // null reply adds nothing.
        Presets.Clear();
        foreach (var preset in await serviceClient.SendAsync<List<EqualizerPreset>>(IpcCommand.GetPresets) ?? [])
            Presets.Add(preset);

        ActivePrograms.Clear();
        // This entry has process id 0, which preset commands treat as all programs. It always
        // comes first.
        ActivePrograms.Add(new AudioSessionInfo { ProcessName = "All programs" });
        foreach (var session in await serviceClient.SendAsync<List<AudioSessionInfo>>(IpcCommand.GetAudioSessions) ?? [])
            ActivePrograms.Add(session);

        var status = await serviceClient.SendAsync<JsonElement?>(IpcCommand.GetStatus);
        // If there is no status or no PresetName field, the name shown before is kept.
        if (status?.TryGetProperty("PresetName", out var presetName) == true)
            ActivePresetName = presetName.GetString() ?? string.Empty;
    }

    /// <summary>
    /// The generated command is named ToggleBypassCommand; the Async suffix is dropped from the
    /// name.
    /// </summary>
    [RelayCommand]
    private async Task ToggleBypassAsync()
    {
        // The flag flips only when the service reports success; a failure or a null reply leaves
        // it as it was.
        if ((await serviceClient.SendAsync(IpcCommand.SetBypass, !IsBypassed))?.Success == true)
            IsBypassed = !IsBypassed;
    }

    [RelayCommand]
    private async Task ToggleMuteAsync()
    {
        if ((await serviceClient.SendAsync(IpcCommand.SetMute, !IsMuted))?.Success == true)
            IsMuted = !IsMuted;
    }

    [RelayCommand]
    private async Task SelectPresetAsync(string presetId)
    {
        // If the preset is missing from the local list, its id is shown in place of a name.
        if ((await serviceClient.SendAsync(IpcCommand.SetPreset, presetId, SelectedProgramId))?.Success == true)
            ActivePresetName = Presets.FirstOrDefault(p => p.Id == presetId)?.Name ?? presetId;
    }

    /// <summary>Stores the selected program's current settings as its own, restored when it plays again.</summary>
    [RelayCommand]
    private Task SaveAppAsync() => serviceClient.SendAsync(IpcCommand.SaveCustomPreset, null, SelectedProgramId);

    public void Cleanup() => serviceClient.Disconnect();
}
