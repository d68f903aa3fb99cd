using System.Text.Json;
using Microsoft.Win32;
using IxdaRia.Core.IPC;
using IxdaRia.Core.Models;

namespace IxdaRia.Service.Settings;

/// <summary>
/// Manages application settings persistence and Windows startup registration.
/// </summary>
public class SettingsManager
{
    private readonly string _settingsPath;
    private AppSettings _settings;
    private const string RunKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string AppName = "IxdaRia";

    /// <summary>
    /// Gets the current settings.
    /// </summary>
    public AppSettings Settings => _settings;

    public SettingsManager(string settingsDir)
    {
        Directory.CreateDirectory(settingsDir);
        // The file name comes from IpcTransport, so the same name is used elsewhere.
        _settingsPath = Path.Combine(settingsDir, IpcTransport.SettingsFileName);
        _settings = Load();
    }

    /// <summary>
    /// Saves current settings to disk.
    /// </summary>
    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_settings, IpcMessage.Options);
            // A failed save never throws. The error text goes to save_error.txt beside the
            // settings file, and a failure of that write is ignored.
            File.WriteAllText(_settingsPath, json);
        }
        catch (Exception ex)
        {
            try
            {
                var errPath = Path.Combine(Path.GetDirectoryName(_settingsPath) ?? string.Empty, "save_error.txt");
                File.WriteAllText(errPath, ex.ToString());
            }
            catch { }
        }
    }

    /// <summary>
    /// Updates a specific setting and saves.
    /// </summary>
    public void Update(Action<AppSettings> update)
    {
        // Settings are changed in place before saving, so a failed save still leaves the change in
        // memory.
        update(_settings);
        Save();
    }

    /// <summary>
    /// Enables or disables Windows startup registration.
    /// Uses HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run registry key.
    /// </summary>
    public void SetStartWithWindows(bool enabled)
    {
        // The flag is stored and saved even when the Run key is missing or the registry write
        // fails.
        _settings.StartWithWindows = enabled;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key is null) return;

            if (enabled)
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // LaunchMinimized is read only at registration, so changing it later needs
                    // this method to run again.
                    var args = _settings.LaunchMinimized ? " --minimized" : string.Empty;
                    // This writes, for example, "<exe path>" mode app --minimized when
                    // LaunchMinimized is set.
                    key.SetValue(AppName, $"\"{exePath}\" mode app{args}".Trim());
                }
            }
            else
            {
                // Passing false means a missing value is not an error.
                key.DeleteValue(AppName, false);
            }
        }
        catch
        {
            // Silently handle registry access errors
        }

        Save();
    }

    /// <summary>
    /// Loads settings from disk, or returns defaults if not found.
    /// </summary>
    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                // A JSON null gives defaults. A read or parse error also gives defaults, and the
                // next save then overwrites the file.
                return JsonSerializer.Deserialize<AppSettings>(json, IpcMessage.Options) ?? new AppSettings();
            }
        }
        catch
        {
            // Return defaults on error
        }

        return new AppSettings();
    }
}
