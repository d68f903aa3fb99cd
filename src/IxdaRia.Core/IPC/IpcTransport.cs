namespace IxdaRia.Core.IPC;

/// <summary>
/// Names of the files and folders the service keeps under the user's application data folder.
/// </summary>
public static class IpcTransport
{
    public const string AppDataFolderName = "IxdaRia";

    /// <summary>Folder holding one JSON file per custom preset.</summary>
    public const string PresetsFolderName = "Presets";

    /// <summary>JSON list of device ids left out of the device list.</summary>
    public const string DeviceHiddenFileName = "hidden_devices.json";

    public const string SettingsFileName = "settings.json";
}
