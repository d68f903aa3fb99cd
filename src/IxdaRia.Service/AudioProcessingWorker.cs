/*
 * Runs the audio service on a high-priority background thread. It builds the settings, preset and
 * device managers, an equalizer-led DSP chain and an audio pipeline, then makes the virtual cable
 * the default output and starts the pipeline capturing from it and rendering to the real output.
 * Next it runs a pipe server whose messages go to a command handler. Initialize must run before
 * EnsureVirtualCableAsync, which uses the device manager and pipeline. _lastDeviceId, set during
 * cable detection, drives the default-device handler. _shuttingDown, set in Cleanup, mutes that
 * handler while the original default is restored.
 */
using IxdaRia.Audio.Devices;
using IxdaRia.Audio.Pipeline;
using IxdaRia.Core.Constants;
using IxdaRia.Core.IPC;
using IxdaRia.Core.Models;
using IxdaRia.DSP.Effects;
using IxdaRia.DSP.Filters;
using IxdaRia.DSP.Pipeline;
using IxdaRia.Service.IPC;
using IxdaRia.Service.Presets;
using IxdaRia.Service.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IxdaRia.Service;

/// <summary>
/// Background service managing audio capture, DSP processing, and IPC communication.
/// </summary>
public class AudioProcessingWorker : BackgroundService
{
    private readonly ILogger<AudioProcessingWorker> _logger;
    /// <summary>
    /// Console logger factory used to create loggers for the pipe server, command handler and cable
    /// manager; it is disposed at the very end of Cleanup, after all of them.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(b => b.AddConsole()); // for the parts it creates
    private readonly string _settingsDir;

    private AudioPipeline? _pipeline;
    /// <summary>
    /// Set once at the start of Cleanup so the default-device handler ignores the change caused by
    /// restoring the saved default.
    /// </summary>
    private bool _shuttingDown;
    private AudioDeviceManager? _deviceManager;
    private PresetManager? _presetManager;
    private SettingsManager? _settingsManager;
    private PipeServer? _pipeServer;
    /// <summary>
    /// Id of the detected virtual cable; it stays null when no cable is found, which leaves the
    /// default-device handler inert.
    /// </summary>
    private string? _lastDeviceId;
    private CommandHandler? _commandHandler;
    private CascadingEqualizer? _equalizer;
    private DspChain? _dspChain;

    // Original default device, restored when the service stops.
    private string? _savedDefaultDevice;

    public AudioProcessingWorker(ILogger<AudioProcessingWorker> logger)
    {
        _logger = logger;
        // Resolves to the roaming AppData folder plus the app folder name; settings, presets and
        // the hidden-device file all live under it.
        _settingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            IpcTransport.AppDataFolderName);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Run initialization and the blocking pipe loop on a background thread.
        await Task.Run(async () =>
        {
            // Elevate thread priority for real-time audio capture thread.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            _logger.LogInformation("IxdaRia service starting...");

            // Startup and the pipe loop share one try so that any failure, including one in
            // Initialize, still reaches Cleanup.
            try
            {
                Initialize();

                await EnsureVirtualCableAsync();

                _pipeServer = new PipeServer(_loggerFactory.CreateLogger<PipeServer>());
                _pipeServer.MessageReceived += OnMessageReceived;
                _logger.LogInformation("IPC pipe server initialized");

                // Cleanup runs only once this await completes or throws, so the service stays
                // routed through the cable for as long as the pipe server runs.
                await _pipeServer.StartAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the host is the normal stop path, so it is logged as
                // information rather than as an error.
                _logger.LogInformation("Service stopping — PipeServer cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "PipeServer crashed unexpectedly");
            }
            finally
            {
                // In finally so the default device is restored and resources are released on both
                // normal stop and crash.
                Cleanup();
            }
        }, stoppingToken);
    }

    private void Initialize()
    {
        Directory.CreateDirectory(_settingsDir);

        _settingsManager = new SettingsManager(_settingsDir);
        // Runs right after settings load so stale keys are gone before the saved preset is looked
        // up below.
        CleanupOrphanedProcessStates();

        // Load presets
        _presetManager = new PresetManager(
            Path.Combine(_settingsDir, IpcTransport.PresetsFolderName));

        // Initialize device manager
        _deviceManager = new AudioDeviceManager(
            Path.Combine(_settingsDir, IpcTransport.DeviceHiddenFileName));

        // Build DSP chain with all processors
        _dspChain = new DspChain();

        // EQ effect
        var flatBands = FrequencyBands.CreateTenBandFlat();
        // Fixed at 48000 Hz and 2 channels here, independent of the device format.
        _equalizer = new CascadingEqualizer(48000, 2, flatBands);
        // Flat bands are applied first so the equalizer keeps a defined state if neither preset
        // lookup below returns a preset.
        _equalizer.SetAllBands(flatBands);
        _dspChain.Add(_equalizer);

        // Effects
        _dspChain.Add(new BassEnhancer());
        _dspChain.Add(new VoiceEnhancer());
        _dspChain.Add(new StereoWidener());
        _dspChain.Add(new VirtualSurround());
        _dspChain.Add(new DynamicRangeCompressor());
        _dspChain.Add(new SmartVolume());
        _dspChain.Add(new GainController());
        _dspChain.Add(new Limiter());

        // Audio pipeline
        _pipeline = new AudioPipeline();
        // These three pipeline events are only logged.
        _pipeline.Error += OnPipelineError;
        _pipeline.Started += OnPipelineStarted;
        _pipeline.Stopped += OnPipelineStopped;

        // Apply last-used preset if available
        if (_settingsManager.Settings.ProcessPresets.TryGetValue(ProcessState.DefaultKey, out var savedPresetId) && !string.IsNullOrEmpty(savedPresetId))
        {
            // The saved id comes from the DefaultKey entry; if it names no existing preset and
            // GetActivePreset returns null, the equalizer stays flat.
            _presetManager.SetActivePreset(savedPresetId);
            var preset = _presetManager.GetActivePreset();
            if (preset is not null)
            {
                _equalizer.SetAllBands(preset.Bands);
                _logger.LogInformation("Loaded following default preset: {Name}", preset.Name);
            }
        }
        else
        {
            // Fallback when there is no DefaultKey entry or its id is empty.
            _presetManager.SetActivePreset(PresetManager.FlatPresetId);
            var preset = _presetManager.GetActivePreset();
            if (preset is not null)
            {
                _equalizer.SetAllBands(preset.Bands);
                _logger.LogInformation("Loaded following default preset: {Name}", preset.Name);
            }
        }

        // IPC command handler
        _commandHandler = new CommandHandler(
            _loggerFactory.CreateLogger<CommandHandler>(),
            _pipeline,
            _deviceManager,
            _presetManager,
            _settingsManager);

        // Listen for manual device switches (user picks a new device externally)
        _deviceManager.DefaultDeviceChanged += (_, newDevice) =>
        {
            if (_shuttingDown)
                return; // Shutdown restoring — don't update settings

            // Acts only when a cable id is known and the new default differs from it. Example:
            // cable is A and the user picks speakers B, so output moves to B, LastDeviceId is
            // saved as B, and the default is set back to A.
            if (!string.IsNullOrEmpty(_lastDeviceId) && newDevice.DeviceId != _lastDeviceId)
            {
                _logger.LogInformation(
                    " default changed externally to {Device} — restarting pipeline on new device",
                    newDevice.Name);

                // Restart pipeline on the new device and persist as intentional
                if (_pipeline is not null)
                {
                    // If the device can no longer be resolved, output and settings are left
                    // unchanged, but the default is still reverted below.
                    var newMmDevice = _deviceManager.GetMMDevice(newDevice.DeviceId);
                    if (newMmDevice is not null)
                    {
                        _pipeline.SetOutputDevice(newMmDevice);
                        _settingsManager!.Update(s => s.LastDeviceId = newDevice.DeviceId);
                    }
                }

                _logger.LogInformation(" default reverting to virtual cable (virtual cable switch was auto, not user-intentional)");
                // If this raises the event again, the new id equals _lastDeviceId, so the check
                // above stops a loop.
                _deviceManager.SetDefaultDevice(_lastDeviceId);
            }
        };
    }

    /// <summary>
    /// Detects the virtual cable and configures the pipeline and default device.
    /// If the virtual cable is not installed, attempts to install it silently.
    /// </summary>
    private async Task EnsureVirtualCableAsync()
    {
        // Any failure here is logged and swallowed; the service then runs its pipe server without
        // a started pipeline.
        try
        {
            var vcManager = new VirtualCableManager(_deviceManager!, _loggerFactory.CreateLogger<VirtualCableManager>());
            var vcStatus = vcManager.DetectVirtualCable();

            if (vcStatus.IsInstalled)
                _lastDeviceId = vcStatus.DeviceId;

            // --- Install virtual cable if not present ---
            if (!vcStatus.IsInstalled)
            {
                _logger.LogWarning("Virtual cable not detected — attempting silent installation");
                if (await vcManager.InstallVirtualCableAsync())
                {
                    _logger.LogInformation("Virtual cable installation initiated. Waiting 2s for device initialization...");
                    // Give Windows a moment to recognize the newly installed audio driver
                    await Task.Delay(2000);
                    vcStatus = vcManager.DetectVirtualCable();
                    if (vcStatus.IsInstalled) _lastDeviceId = vcStatus.DeviceId;
                }
                else
                {
                    _logger.LogError("Failed to install virtual cable. Audio Forge requires this driver to function.");
                }
            }

            // --- Route audio ---
            var origDefault = _deviceManager!.GetDefaultMMDevice();
            if (origDefault is not null)
            {
                // Captured before the default is switched so Cleanup can put it back.
                _savedDefaultDevice = origDefault.ID;

                // Determine target device: virtual cable (if installed) or real device
                var targetDevice = vcManager.GetVirtualCableDevice() ?? origDefault;
                // Both lookups fall back to the original default, so without a cable the pipeline
                // captures from and renders to the same device.
                var realOutput = vcManager.GetRealOutputDevice() ?? origDefault;
                // The system default is changed only when the target differs from it, so without a
                // cable it is left alone.
                if (targetDevice is not null && targetDevice.ID != origDefault.ID)
                {
                    _logger.LogInformation(" default audio → virtual cable (persistent until service stops)");
                    _deviceManager.SetDefaultDevice(targetDevice.ID);
                }

                _logger.LogInformation("Audio routing: capture={Target} -> render={Render}",
                    targetDevice.FriendlyName, realOutput.FriendlyName);
                // First argument is the capture source, second the render target.
                _pipeline!.Start(targetDevice, realOutput);

                _logger.LogInformation("Audio pipeline started — system audio capture → DSP → virtual cable");
            }
            else
            {
                _logger.LogWarning("No default audio device — pipeline not started");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Virtual cable detection completely failed");
        }
    }

    /// <summary>
    /// Removes saved preset entries for processes that are no longer running,
    /// otherwise ProcessPresets and ProcessLiveStates grow indefinitely over time.
    /// </summary>
    private void CleanupOrphanedProcessStates()
    {
        // Prunes keys found in ProcessPresets or ProcessLiveStates, deduplicated and copied to a
        // list so removals don't disturb the loop.
        var settings = _settingsManager!.Settings;
        // Names compare case-insensitively; each Process object is disposed right after its name
        // is read.
        var runningProcessNames = new HashSet<string>(
            Process.GetProcesses().Select(p => { using (p) return p.ProcessName; }),
            StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        var gracePeriod = TimeSpan.FromDays(14);
        bool modified = false;

        foreach (var key in settings.ProcessPresets.Keys.Concat(settings.ProcessLiveStates.Keys).Distinct().ToList())
        {
            if (key.Equals(ProcessState.DefaultKey, StringComparison.OrdinalIgnoreCase))
                continue; // never prune Global Default

            bool isRunning = runningProcessNames.Contains(key);
            // Example with the 14-day grace period: a process last seen 10 days ago is kept and
            // one seen 15 days ago is pruned unless it is running. A key with no ProcessLastSeen
            // entry survives only while its process runs.
            bool recentlySeen = settings.ProcessLastSeen.TryGetValue(key, out var lastSeen) && now - lastSeen < gracePeriod;

            if (!isRunning && !recentlySeen)
            {
                settings.ProcessPresets.Remove(key);
                settings.ProcessLiveStates.Remove(key);
                settings.ProcessLastSeen.Remove(key);
                modified = true;
                _logger.LogInformation("Pruned orphaned preset entry for {Process}", key);
            }
        }

        if (modified)
        {
            // The no-op update exists only to trigger Save, writing the removals to disk in one
            // write.
            _settingsManager.Update(s => { /* no additional modification needed */ });
        }
    }

    /// <summary>
    /// Routes incoming IPC messages through the command handler.
    /// </summary>
    private void OnMessageReceived(object? sender, (IpcMessage message, Action<IpcResponse> send) args)
    {
        // The reply is sent before anything is persisted, so the client doesn't wait on the disk
        // write.
        var response = _commandHandler!.Handle(args.message);
        args.send(response);

        // Persist preset selection
        if (args.message.Command == IpcCommand.SetPreset || args.message.Command == IpcCommand.RestorePreset)
        {
            // Only SetPreset and RestorePreset store the active preset; other commands change no
            // stored state here.
            UpdatePersistentProcessState();
        }
    }

    private void UpdatePersistentProcessState()
    {
        try
        {
            // Stores the active preset id as LastPresetId; all exceptions are swallowed so that
            // shutdown can't be interrupted here.
            var preset = _presetManager?.GetActivePreset();
            if (preset is not null)
            {
                _settingsManager?.Update(s => s.LastPresetId = preset.Id);
            }
        }
        catch { /* ignore */ }
    }

    private void Cleanup()
    {
        // Set before the default is restored below, so the handler's reaction to that change is
        // suppressed.
        _shuttingDown = true;

        // Persist before stopping the pipeline.
        UpdatePersistentProcessState();

        // Restore the original default device before stopping the pipeline.
        if (!string.IsNullOrEmpty(_savedDefaultDevice) && _deviceManager is not null)
        {
            _logger.LogInformation("Restoring original default device before stopping pipeline");
            // Done while the pipeline still exists, before it is disposed.
            _deviceManager.SetDefaultDevice(_savedDefaultDevice);
        }

        _pipeline?.Dispose();

        _deviceManager?.Dispose();
        _pipeServer?.Dispose();

        _logger.LogInformation("IxdaRia service stopped");
        // Disposed last because the components disposed above may still log.
        _loggerFactory.Dispose();
    }

    private void OnPipelineError(object? sender, string message)
    {
        _logger.LogError("Pipeline error: {Message}", message);
    }

    private void OnPipelineStarted(object? sender, EventArgs args)
    {
        _logger.LogInformation("Audio pipeline started");
    }

    private void OnPipelineStopped(object? sender, EventArgs args)
    {
        _logger.LogInformation("Audio pipeline stopped");
    }
}
