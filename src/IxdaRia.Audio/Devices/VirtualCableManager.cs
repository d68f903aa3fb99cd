/*
 * Finds a virtual audio cable by matching lowercased playback device names against a keyword list,
 * and turns that into status, setup guidance and a capture/output device pair. DetectVirtualCable
 * is the single detection step. GetVirtualCableDevice, GetSetupInfo and ConfigureRouting each call
 * it afresh, so every result reflects the device list at that moment. ConfigureRouting pairs the
 * cable's MMDevice, used for capture, with a non-virtual speaker picked by GetRealOutputDevice.
 * Two install methods run the driver setup executable behind an elevation prompt: one downloads
 * and extracts a driver pack into a temp folder, the other looks for a copy next to the
 * application. Results come back as plain data classes.
 */
using System.Diagnostics;
using System.IO.Compression;
using IxdaRia.Audio;
using IxdaRia.Core.Models;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using Text;

namespace IxdaRia.Audio.Devices;

/// <summary>
/// Manages virtual audio cable detection and configuration for 
/// true meeting isolation (capturing only remote participant audio).
/// 
/// Supported virtual cables:
/// - VB-Audio Virtual Cable (free or premium)
/// - VoiceMeeter Banana/Potato
/// 
/// The flow for isolated capture:
/// 1. Set Windows default output to virtual cable (e.g., "CABLE Input")
/// 2. Meeting apps (Zoom, Teams) output to virtual cable
/// 3. IxdaRia captures from virtual cable
/// 4. IxdaRia outputs analysis to real speakers
/// 5. User hears meeting audio, but IxdaRia only analyzes remote voices
/// </summary>
public class VirtualCableManager
{
    /// <summary>
    /// Every device list and ID-to-MMDevice lookup in this class goes through this manager.
    /// </summary>
    private readonly AudioDeviceManager _deviceManager;
    private readonly ILogger<VirtualCableManager> _logger;

    // Known virtual cable driver names/patterns (lower case)
    internal static readonly string[] VirtualCableKeywords = new[]
    {
        "cable output", "cable input",         // VB-Audio Virtual Cable
        "vb-audio", "voicemeeter",             // Generic VB, VoiceMeeter
        "voicemeeter aux", "virtualcable",
        "virtual cable", "virtual audio cable" // Generic naming
    };

    public VirtualCableManager(AudioDeviceManager deviceManager, ILogger<VirtualCableManager> logger)
    {
        _deviceManager = deviceManager;
        _logger = logger;
    }

    /// <summary>
    /// Detect if a virtual audio cable is installed and available.
    /// </summary>
    /// <returns>Information about the virtual cable status.</returns>
    public VirtualCableStatus DetectVirtualCable()
    {
        // Only playback endpoints are scanned. Names are lowercased with the invariant culture so
        // they compare against the lowercase keywords regardless of the system locale.
        var devices = _deviceManager.GetPlaybackDevices();
        var status = new VirtualCableStatus();

        foreach (var device in devices)
        {
            var nameLower = device.Name.ToLowerInvariant();
            
            // The first device whose name contains any keyword wins, and later matching devices
            // are ignored even if one is active or the default. For example, "CABLE Input (...)"
            // contains "cable input", so the scan stops at that device.
            foreach (var keyword in VirtualCableKeywords)
            {
                if (nameLower.Contains(keyword))
                {
                    status.IsInstalled = true;
                    // The label is derived from the whole lowercased name, not from the keyword
                    // that matched.
                    status.DetectedDriver = GetDriverType(nameLower);
                    status.DeviceId = device.DeviceId;
                    status.DeviceName = device.Name;
                    // A disabled or unplugged cable still counts as installed; only IsActive
                    // records its state.
                    status.IsActive = device.State == AudioDeviceState.Active;
                    status.IsDefaultDevice = device.IsDefault;
                    
                    _logger.LogInformation("Detected virtual cable: {Name} ({Driver})", 
                        device.Name, status.DetectedDriver);
                    // This leaves only the keyword loop; the check below stops the device loop.
                    break;
                }
            }
            
            if (status.IsInstalled)
                break;
        }

        // With no devices or no match, every status field keeps its initial value and IsInstalled
        // stays false.
        if (!status.IsInstalled)
        {
            _logger.LogWarning("No virtual audio cable detected. VB-Audio Virtual Cable or VoiceMeeter recommended.");
        }

        return status;
    }

    /// <summary>
    /// Get the MMDevice for the virtual cable (for capture operations).
    /// </summary>
    public MMDevice? GetVirtualCableDevice()
    {
        var status = DetectVirtualCable();
        // An installed cable with an empty ID is treated the same as no cable.
        if (!status.IsInstalled || string.IsNullOrEmpty(status.DeviceId))
            return null;

        return _deviceManager.GetMMDevice(status.DeviceId);
    }

    /// <summary>
    /// Get the real output device (speakers/headphones) that should be used
    /// as the Windows default if virtual cable is set up.
    /// </summary>
    public MMDevice? GetRealOutputDevice()
    {
        // First try to get the default device
        var defaultDevice = _deviceManager.GetDefaultMMDevice();
        
        // The default MMDevice is matched by ID against the info list because IsVirtualDevice
        // lives on the info objects. It is returned only if it is found there and is not virtual.
        if (defaultDevice != null)
        {
            var deviceInfo = _deviceManager.GetPlaybackDevices()
                .FirstOrDefault(d => d.DeviceId == defaultDevice.ID);
            
            // If default is not a virtual cable, use it
            if (deviceInfo != null && !deviceInfo.IsVirtualDevice)
                return defaultDevice;
        }

        // Find first non-virtual active device
        var devices = _deviceManager.GetPlaybackDevices();
        // Falls back to the first active, non-virtual device in enumeration order.
        foreach (var device in devices)
        {
            if (device.State == AudioDeviceState.Active && !device.IsVirtualDevice)
            {
                return _deviceManager.GetMMDevice(device.DeviceId);
            }
        }

        // Reached when no active non-virtual device exists. The result may then be the virtual
        // default device itself, or null when there is no default.
        return defaultDevice; // Fall back to whatever we have
    }

    /// <summary>
    /// Get setup recommendations and instructions for the user.
    /// </summary>
    public VirtualCableSetupInfo GetSetupInfo()
    {
        // The outcomes form a ladder: no cable leads to install guidance, a cable that is not the
        // default leads to routing guidance, and otherwise the setup is ready.
        var status = DetectVirtualCable();

        var info = new VirtualCableSetupInfo
        {
            Status = status
        };

        if (!status.IsInstalled)
        {
            info.SetupRequired = true;
            info.Title = "Virtual Cable Required";
            info.Description = "To isolate ONLY remote participant audio (not your own mic), " +
                              "you need a virtual audio cable installed.";
            info.Steps = new[]
            {
                "1. Download and install VB-Audio Virtual Cable (free version is sufficient)",
                "2. Restart IxdaRia after installation",
                "3. IxdaRia will detect and use the virtual cable automatically",
                "4. Set your meeting app (Zoom, Teams, etc.) to output to 'CABLE Input'"
            };
            info.DownloadUrl = "https://vb-audio.com/Cable/";
            info.DriverName = "VB-Audio Virtual Cable";
        }
        else if (!status.IsDefaultDevice)
        {
            // CanAutoRoute is set only in this branch. DownloadUrl and DriverName stay null here.
            info.SetupRequired = true;
            info.Title = "Set Virtual Cable as Output";
            info.Description = $"Virtual cable '{status.DeviceName}' is installed but not set as your meeting app's output.";
            info.Steps = new[]
            {
                "1. Open Windows Sound Settings (Settings > System > Sound)",
                $"2. In your meeting app (Teams/Zoom/etc.), set OUTPUT device to '{status.DeviceName}'",
                "3. Meeting participants will hear audio through your speakers AND virtual cable",
                "4. IxdaRia will capture from virtual cable = REMOTE ONLY"
            };
            info.CanAutoRoute = true;
        }
        else
        {
            // Steps, DownloadUrl and DriverName stay null here, so callers must handle null.
            info.SetupRequired = false;
            info.Title = "Virtual Cable Ready";
            info.Description = $"'{status.DeviceName}' is active and ready for isolated capture.";
        }

        return info;
    }

    /// <summary>
    /// Download the VB-Audio Virtual Cable driver pack and run its installer (requires elevation).
    /// </summary>
    public async Task<bool> InstallVirtualCableAsync()
    {
        try
        {
            _logger.LogInformation("Attempting to download and install VB-Audio Virtual Cable...");

            var downloadUrl = "https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack_v2.zip";
            // The fixed folder is deleted first because ZipFile.ExtractToDirectory throws when a
            // target file already exists, for example one left from an earlier run.
            var tempDir = Path.Combine(Path.GetTempPath(), "IxdaRia_Cable");
            var zipPath = Path.Combine(tempDir, "VBCABLE_Driver_Pack.zip");

            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }

            Directory.CreateDirectory(tempDir);

            _logger.LogInformation("Downloading {Url}...", downloadUrl);
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                var response = await httpClient.GetAsync(downloadUrl);
                // A non-success HTTP status throws here; the catch below logs it and returns
                // false.
                response.EnsureSuccessStatusCode();

                // The stream is disposed when this using block ends, so the zip is flushed and
                // closed before extraction opens it.
                await using var fs = new System.IO.FileStream(zipPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                await response.Content.CopyToAsync(fs);
            }

            _logger.LogInformation("Extracting driver pack...");
            ZipFile.ExtractToDirectory(zipPath, tempDir);

            // Only the x64 setup executable is looked for; a pack without it returns false.
            var setupExePath = Path.Combine(tempDir, "VBCABLE_Setup_x64.exe");
            if (!File.Exists(setupExePath))
            {
                _logger.LogError("VBCABLE_Setup_x64.exe not found in the extracted package.");
                return false;
            }

            _logger.LogInformation("Running installer elevated...");
            // Verb "runas" takes effect only with UseShellExecute true. If the user declines the
            // elevation prompt, Process.Start throws, and the catch turns that into false.
            var processInfo = new ProcessStartInfo
            {
                FileName = setupExePath,
                Arguments = "-i -h", // Install silently without reboot
                UseShellExecute = true,
                Verb = "runas", // Trigger UAC prompt
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(processInfo);
            if (process != null)
            {
                // The installer's exit code is the only success signal; 0 counts as installed.
                await process.WaitForExitAsync();
                var success = process.ExitCode == 0;

                if (success)
                {
                    _logger.LogInformation("Virtual cable installed successfully!");
                }
                else
                {
                    _logger.LogWarning("Virtual cable installer exited with code {Code}", process.ExitCode);
                }

                // Cleanup
                try { Directory.Delete(tempDir, true); } catch { }

                // The temp folder is removed only on this path, and any failure to delete it is
                // ignored.
                return success;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install virtual cable");
            return false;
        }
    }

    /// <summary>
    /// Resolve the virtual cable capture device and the real output device (speakers).
    /// </summary>
    public RoutingResult ConfigureRouting()
    {
        // The device list is enumerated again inside GetVirtualCableDevice and
        // GetRealOutputDevice, so a device change between calls can make these results disagree.
        var status = DetectVirtualCable();
        if (!status.IsInstalled)
        {
            return new RoutingResult
            {
                Success = false,
                Error = "No virtual cable installed",
                RequiresInstall = true
            };
        }

        var captureDevice = GetVirtualCableDevice();
        // Both devices are resolved before either is checked, so a missing capture device is
        // reported ahead of a missing output device.
        var outputDevice = GetRealOutputDevice();

        if (captureDevice == null)
        {
            return new RoutingResult
            {
                Success = false,
                Error = $"Cannot access virtual cable device: {status.DeviceName}"
            };
        }

        if (outputDevice == null)
        {
            return new RoutingResult
            {
                Success = false,
                Error = "No suitable output device found"
            };
        }

        _logger.LogInformation("Routing configured: {Capture} (virtual) -> {Out} (speakers)", 
            captureDevice.FriendlyName, outputDevice.FriendlyName);

        // The friendly names are copied out so callers can show them without touching the MMDevice
        // objects.
        return new RoutingResult
        {
            Success = true,
            CaptureDevice = captureDevice,
            OutputDevice = outputDevice,
            CaptureDeviceName = captureDevice.FriendlyName,
            OutputDeviceName = outputDevice.FriendlyName
        };
    }

    /// <summary>
    /// Run a VB-Audio installer that ships alongside the application.
    /// </summary>
    public async Task<bool> InstallVirtualCableSilentlyAsync()
    {
        try
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs five directory levels from the base directory. For example, "C:\a\b\c\d\e\f\"
            // resolves to "C:\a", where a vendor folder is then looked for.
            var baseSearchDir = Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "..", ".."));

            // Search in various common locations: 
            // 1. Same directory as the executable
            // 2. Specified vendor path
            // 3. Installer subfolder
            // 4. Parent developer build paths
            var possiblePaths = new[]
            {
                Path.Combine(appDir, "VBCABLE_Setup_x64.exe"),
                Path.Combine(appDir, "vendor", "vb-cable", "VBCABLE_Setup_x64.exe"),
                Path.Combine(appDir, "Installer", "VBCABLE_Setup_x64.exe"),
                Path.Combine(baseSearchDir, "vendor", "vb-cable", "VBCABLE_Setup_x64.exe")
            };

            // Candidates are tried in array order, and the first file that exists is used.
            var exePath = possiblePaths.FirstOrDefault(File.Exists);
            if (exePath == null)
            {
                _logger.LogWarning("VBCABLE_Setup_x64.exe not found.");
                return false;
            }

            _logger.LogInformation("Found installer at: {Path}", exePath);

            // Same silent-install arguments and elevation request as the download path, but the
            // executable is run in place with no temp folder.
            var processInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "-i -h",
                UseShellExecute = true,
                Verb = "runas", // Request UAC elevation
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var process = Process.Start(processInfo);
            if (process != null)
            {
                await process.WaitForExitAsync();
                _logger.LogInformation("VB-Audio install exited with code {Code}", process.ExitCode);
                // Exit code 0 means success; any other code, or a null process, returns false.
                return process.ExitCode == 0;
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute VB-Audio silent installation");
            return false;
        }
    }

    /// <summary>
    /// Checks run in order, so a name containing both "voicemeeter" and "vb-audio" gets the first
    /// label. The "realtek" label applies only when none of the earlier substrings appear.
    /// </summary>
    private static string GetDriverType(string nameLower)
    {
        if (nameLower.Contains("voicemeeter"))
            return "VoiceMeeter";
        if (nameLower.Contains("vb-audio") || nameLower.Contains("cable output") || nameLower.Contains("cable input"))
            return "VB-Audio Virtual Cable";
        if (nameLower.Contains("realtek"))
            return "Hardware/Realtek";
        // Covers names matched through "virtualcable", "virtual cable" or "virtual audio cable"
        // alone.
        return "Virtual Cable";
    }
}

/// <summary>
/// Status of virtual audio cable on the system.
/// </summary>
public class VirtualCableStatus
{
    /// <summary>
    /// When IsInstalled is false, no other property has been set by DetectVirtualCable.
    /// </summary>
    public bool IsInstalled { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefaultDevice { get; set; }
    public string DetectedDriver { get; set; } = StringTable.GetText9();
    public string DeviceId { get; set; } = StringTable.GetText9();
    public string DeviceName { get; set; } = StringTable.GetText9();
}

/// <summary>
/// Information for user setup guidance.
/// </summary>
public class VirtualCableSetupInfo
{
    /// <summary>
    /// Starts as an empty status object rather than null.
    /// </summary>
    public VirtualCableStatus Status { get; set; } = new();
    public bool SetupRequired { get; set; }
    public string Title { get; set; } = StringTable.GetText9();
    public string Description { get; set; } = StringTable.GetText9();
    /// <summary>
    /// Steps, DownloadUrl and DriverName have no initializer and are null unless GetSetupInfo sets
    /// them.
    /// </summary>
    public string[] Steps { get; set; }
    public string DownloadUrl { get; set; }
    public string DriverName { get; set; }
    public bool CanAutoRoute { get; set; }
}

/// <summary>
/// Result of configuring audio routing.
/// </summary>
public class RoutingResult
{
    /// <summary>
    /// On failure only Success, Error and sometimes RequiresInstall are set, and both devices stay
    /// null. On success Error stays null.
    /// </summary>
    public bool Success { get; set; }
    public string Error { get; set; }
    public bool RequiresInstall { get; set; }
    public MMDevice? CaptureDevice { get; set; }
    public MMDevice? OutputDevice { get; set; }
    public string CaptureDeviceName { get; set; } = StringTable.GetText9();
    public string OutputDeviceName { get; set; } = StringTable.GetText9();
}
