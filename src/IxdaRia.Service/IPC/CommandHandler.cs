/*
 * Turns IPC commands from a client into changes on the shared audio pipeline, the preset store and
 * the persisted settings, and returns an IpcResponse for each. A private global state holds the
 * equalizer bands, enhancements, master gain, bypass and mute used by every per-process pipeline
 * that is not in the linked set. Commands with TargetProcessId 0 update that state, usually
 * persist it, and push it to all unlinked pipelines. A nonzero target adds that process id to the
 * linked set and changes only its pipeline. When the pipeline raises PipelineCreated, the handler
 * restores a saved live state or a remembered preset by process name, and otherwise copies the
 * global state. Master gain is shifted by a fixed calibration offset on the way to the gain
 * controller and shifted back when it is read.
 */
using IxdaRia.Audio.Devices;
using IxdaRia.Audio.Pipeline;
using IxdaRia.Core.IPC;
using IxdaRia.Core.Models;
using IxdaRia.Service.Presets;
using IxdaRia.Service.Settings;
using Resources;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace IxdaRia.Service.IPC;

/// <summary>
/// Handle is the single entry point; the other handlers are private and run synchronously inside
/// it.
/// </summary>
public class CommandHandler
{
    private readonly ILogger<CommandHandler> _logger;
    private readonly AudioPipeline _pipeline;
    private readonly AudioDeviceManager _deviceManager;
    private readonly PresetManager _presetManager;
    private readonly SettingsManager _settingsManager;
    /// <summary>
    /// Created by the constructor, not injected; it maps target process ids to process names and
    /// lists the active sessions.
    /// </summary>
    private readonly ApplicationAudioSessionManager _sessionManager;
    
    /// <summary>
    /// Public so other code can share the offset; a UI gain of 0 dB becomes 6 dB on the gain
    /// controller, and HandleSaveCustomPreset subtracts it again when reading a controller back.
    /// </summary>
    public const float CalibrationOffsetDb = 6.0f;

    /// <summary>
    /// Gain mapping used by DSP processors: UI gain + 6 dB.
    /// </summary>
    private static float ApplyCalibrationOffset(float uiGainDb) => uiGainDb + CalibrationOffsetDb;
    
    /// <summary>
    /// Bands and Enhancements stay null until a preset or a saved live state supplies them;
    /// IsBypassed and IsMuted live only in memory and are not part of what SavePersistedEqState
    /// writes.
    /// </summary>
    private readonly PipelineDefaults _globalState = new();

    /// <summary>
    /// Keyed by process id, whereas persisted settings are keyed by process name. Global commands
    /// skip these ids; ids are added by every targeted set command and by OnPipelineCreated when a
    /// saved state applies, and removed only by HandleResetProcessToGlobal.
    /// </summary>
    private readonly HashSet<uint> _processLinkedPresets = new();

    /// <summary>
    /// Global state is seeded in three steps, each able to override the one before: the active
    /// preset, then a saved live state under the StringTable.GetString6() key, or, only if no such
    /// live state exists, a remembered preset id under that key.
    /// </summary>
    public CommandHandler(
        ILogger<CommandHandler> logger,
        AudioPipeline pipeline,
        AudioDeviceManager deviceManager,
        PresetManager presetManager,
        SettingsManager settingsManager)
    {
        _logger = logger;
        _pipeline = pipeline;
        _deviceManager = deviceManager;
        _presetManager = presetManager;
        _settingsManager = settingsManager;
        _sessionManager = new ApplicationAudioSessionManager();

        // If none of the three sources exist, Bands and Enhancements stay null and MasterGain
        // stays 0.
        var activePreset = _presetManager.GetActivePreset();
        if (activePreset != null)
        {
            // These assign the preset's own objects, so the global Bands list is the same list
            // instance the preset holds.
            _globalState.Bands = activePreset.Bands;
            _globalState.Enhancements = activePreset.Enhancements;
            _globalState.MasterGain = activePreset.MasterGain;
        }

        // Subscribing here means every pipeline created after construction gets a saved or global
        // configuration applied.
        _pipeline.PipelineCreated += OnPipelineCreated;

        // A live state holds the values last edited on the global tab and takes priority over a
        // remembered preset id for the same key.
        if (_settingsManager.Settings.ProcessLiveStates.TryGetValue(StringTable.GetString6(), out var globalLive))
        {
            _globalState.Bands = globalLive.Bands;
            _globalState.Enhancements = globalLive.Enhancements;
            _globalState.MasterGain = globalLive.MasterGain;
        }
        else if (_settingsManager.Settings.ProcessPresets.TryGetValue(StringTable.GetString6(), out var rememberedGlobalPresetId))
        {
            // A stale id whose preset no longer exists is ignored, leaving the active-preset
            // values in place.
            var rememberedGlobalPreset = _presetManager.GetPreset(rememberedGlobalPresetId);
            if (rememberedGlobalPreset != null)
            {
                _globalState.Bands = rememberedGlobalPreset.Bands;
                _globalState.Enhancements = rememberedGlobalPreset.Enhancements;
                _globalState.MasterGain = rememberedGlobalPreset.MasterGain;
                // Only this branch changes the active preset, so HandleGetStatus and
                // HandleResetToFlat then see the remembered preset; the live-state branch leaves
                // the active preset as it was.
                _presetManager.SetActivePreset(rememberedGlobalPresetId);
            }
        }
    }

    /// <summary>
    /// Runs for each new pipeline. The order of precedence is a live state saved under the process
    /// name, then a preset id saved under that name, then the global state. Bypass and mute are
    /// only set on the global path.
    /// </summary>
    private void OnPipelineCreated(object? sender, ProcessPipeline pipeline)
    {
        // The last-seen time is recorded in UTC for every new pipeline, whichever branch follows.
        _settingsManager.Update(settings => settings.ProcessLastSeen[pipeline.ProcessName] = DateTime.UtcNow);

        
        if (_settingsManager.Settings.ProcessLiveStates.TryGetValue(pipeline.ProcessName, out var liveState))
        {
            // The id is linked before the swap so that global commands leave this pipeline alone
            // from now on.
            _processLinkedPresets.Add(pipeline.ProcessId);
            // The body matches ApplyPresetToPipeline: bands, then enhancements, then the gain with
            // the calibration offset.
            pipeline.SwapParametersCleanly(() => {
                var eq = pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
                eq?.SetAllBands(liveState.Bands);
                ApplyEnhancements(pipeline, liveState.Enhancements);
                var gc = pipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
                if (gc != null) gc.GainDb = ApplyCalibrationOffset(liveState.MasterGain);
            });
            // No return is needed here, because the id is already linked and the final check skips
            // the global state.
            _logger.LogInformation("Restored Mini-Equalizer configuration for {Process}", pipeline.ProcessName);
        }
        else if (_settingsManager.Settings.ProcessPresets.TryGetValue(pipeline.ProcessName, out var presetId))
        {
            var preset = _presetManager.GetPreset(presetId);
            // If the remembered preset was deleted, the process stays unlinked and falls through
            // to the global state below.
            if (preset != null)
            {
                _processLinkedPresets.Add(pipeline.ProcessId);
                pipeline.SwapParametersCleanly(() => {
                    var eq = pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
                    eq?.SetAllBands(preset.Bands);
                    ApplyEnhancements(pipeline, preset.Enhancements);
                    var gc = pipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
                    if (gc != null) gc.GainDb = ApplyCalibrationOffset(preset.MasterGain);
                });
                _logger.LogInformation("Auto-applied preset '{Preset}' to {Process}", preset.Name, pipeline.ProcessName);
                // Returning early skips the global check, which would be skipped anyway since the
                // id is now linked.
                return;
            }
        }

        // Sync Global EQ state to the newly created pipeline if it isn't process-linked
        if (!_processLinkedPresets.Contains(pipeline.ProcessId))
        {
            // The pipeline receives the current global values, including bypass and mute.
            ApplyGlobalStateToPipeline(pipeline);
        }
    }

    /// <summary>
    /// Unlike the restore paths, this is not wrapped in SwapParametersCleanly. A null Bands or
    /// Enhancements leaves the pipeline's current values untouched, while the gain is always
    /// written; with MasterGain 0 the controller gets 6 dB.
    /// </summary>
    private void ApplyGlobalStateToPipeline(ProcessPipeline pipeline)
    {
        if (_globalState.Bands != null)
        {
            pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>()?.SetAllBands(_globalState.Bands);
        }
        if (_globalState.Enhancements != null)
        {
            ApplyEnhancements(pipeline, _globalState.Enhancements);
        }
        
        var gain = pipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
        if (gain != null)
        {
            gain.GainDb = ApplyCalibrationOffset(_globalState.MasterGain);
        }

        pipeline.IsBypassed = _globalState.IsBypassed;
        pipeline.IsMuted = _globalState.IsMuted;
    }

    /// <summary>
    /// Returns null for target 0. Without create it only looks up an existing pipeline and returns
    /// null when the process has none. With create, the pipeline is named after the
    /// operating-system process, because persisted settings and OnPipelineCreated key on that name.
    /// </summary>
    private ProcessPipeline? GetOrCreatePipelineForTarget(IpcMessage message, bool create = false)
    {
        if (message.TargetProcessId == 0)
        {
            return null;
        }

        if (create)
        {
            // Fallback name used when the lookup throws, for example when the process has exited:
            // id 4242 gives "Process_4242".
            var processName = $"Process_{message.TargetProcessId}";
            try
            {
                processName = System.Diagnostics.Process.GetProcessById((int)message.TargetProcessId).ProcessName;
            }
            catch
            {
                // Fallback keeps pipeline creation resilient if metadata lookup fails.
            }

            return _pipeline.GetOrCreatePipeline(message.TargetProcessId, processName);
        }

        return _pipeline.GetPipeline(message.TargetProcessId);
    }

    /// <summary>
    /// Ping is answered inline and every other known command goes to its handler. Any exception
    /// escaping a handler is logged and returned as a failure carrying the exception message, so
    /// errors never reach the IPC caller as exceptions. Unknown commands fail with the text from
    /// StringTable.GetString31() followed by the command name.
    /// </summary>
    public IpcResponse Handle(IpcMessage message)
    {
        try
        {
            return message.Command switch
            {
                IpcCommand.Ping => IpcResponse.Ok(message.MessageId, new { Status = "running" }),
                IpcCommand.GetStatus => HandleGetStatus(message),
                IpcCommand.GetActiveDevice => HandleGetActiveDevice(message),
                IpcCommand.SetPreset => HandleSetPreset(message),
                IpcCommand.SetActivePreset => HandleSetActivePreset(message),
                IpcCommand.SetBandGain => HandleSetBandGain(message),
                IpcCommand.SetAllBands => HandleSetAllBands(message),
                IpcCommand.SetMasterGain => HandleSetMasterGain(message),
                IpcCommand.SetBypass => HandleSetBypass(message),
                IpcCommand.SetMute => HandleSetMute(message),
                IpcCommand.SetEnhancements => HandleSetEnhancements(message),
                IpcCommand.ResetProcessToGlobal => HandleResetProcessToGlobal(message),
                IpcCommand.ResetToFlat => HandleResetToFlat(message),
                IpcCommand.GetDevices => HandleGetDevices(message),
                IpcCommand.SetOutputDevice => HandleSetOutputDevice(message),
                IpcCommand.GetPresets => HandleGetPresets(message),
                IpcCommand.SavePreset => HandleSavePreset(message),
                IpcCommand.UpdatePreset => HandleUpdatePreset(message),
                IpcCommand.DeletePreset => HandleDeletePreset(message),
                IpcCommand.CreateCustomPreset => HandleCreateCustomPreset(message),
                IpcCommand.SaveCustomPreset => HandleSaveCustomPreset(message),
                IpcCommand.GetLevels => HandleGetLevels(message),
                IpcCommand.GetSettings => HandleGetSettings(message),
                IpcCommand.UpdateSettings => HandleUpdateSettings(message),
                IpcCommand.RestartAudio => HandleRestartAudio(message),
                IpcCommand.GetAudioSessions => HandleGetAudioSessions(message),
                IpcCommand.ShutdownService => HandleShutdownService(message),
                _ => IpcResponse.Fail(message.MessageId, $"{StringTable.GetString31()}{message.Command}")
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling command {Command}", message.Command);
            return IpcResponse.Fail(message.MessageId, ex.Message);
        }
    }

    /// <summary>
    /// Bands, enhancements and gain come from the active preset, not from _globalState, and
    /// MasterGain reports 0 when no preset is active.
    /// </summary>
    private IpcResponse HandleGetStatus(IpcMessage message)
    {
        var activePreset = _presetManager.GetActivePreset();
        var device = _pipeline.OutputDevice;

        // Hardware fallback check if pipeline is idle
        string? activeDeviceName = device?.FriendlyName;
        string? activeDeviceId = device?.ID;
        // The default device is consulted only when the pipeline has no output device id, and then
        // it replaces both the name and the id.
        if (activeDeviceId == null)
        {
            var defaultDevice = _deviceManager.GetDefaultDevice();
            activeDeviceName = defaultDevice?.Name;
            activeDeviceId = defaultDevice?.DeviceId;
        }

        var status = new
        {
            IsRunning = _pipeline.IsRunning,
            PresetId = activePreset?.Id,
            PresetName = activePreset?.Name,
            Bands = activePreset?.Bands,
            Enhancements = activePreset?.Enhancements,
            MasterGain = activePreset?.MasterGain ?? 0,
            OutputDeviceName = activeDeviceName,
            OutputDeviceId = activeDeviceId,
            SampleRate = _pipeline.SampleRate,
            EqualizerMode = _settingsManager.Settings.EqualizerMode
        };
        return IpcResponse.Ok(message.MessageId, status);
    }

    private IpcResponse HandleGetActiveDevice(IpcMessage message)
    {
        var deviceId = _pipeline.OutputDevice?.ID;
        // An empty string, not null, is sent when no output device is set.
        return IpcResponse.Ok(message.MessageId, deviceId ?? string.Empty);
    }

    /// <summary>
    /// Makes the preset active in the preset store whatever the target, records it as the
    /// remembered preset for the target's process name, and then applies it either to all unlinked
    /// pipelines or to the single targeted one.
    /// </summary>
    private IpcResponse HandleSetPreset(IpcMessage message)
    {
        var id = message.GetPayload<string>();
        if (string.IsNullOrEmpty(id))
            return IpcResponse.Fail(message.MessageId, "Missing Preset ID.");

        if (!_presetManager.SetActivePreset(id))
            return IpcResponse.Fail(message.MessageId, "Preset not found.");

        // The null-forgiving operator relies on SetActivePreset having just succeeded.
        var preset = _presetManager.GetActivePreset()!;
        var processName = StringTable.GetString6();

        // Support isolated preset management if TargetProcessId > 0
        if (message.TargetProcessId > 0)
        {
            // The name comes from the active audio sessions; if the process has no session, the
            // decimal id is used, so id 1234 is stored as "1234".
            var activeSession = _sessionManager.GetActiveAudioSessions().FirstOrDefault(s => s.ProcessId == message.TargetProcessId);
            processName = activeSession != null ? activeSession.ProcessName : message.TargetProcessId.ToString();
        }

        // Update process-linked preset in settings
        _settingsManager.Update(settings =>
        {
            settings.ProcessPresets[processName] = preset.Id;
            // A live state would take priority in OnPipelineCreated and the constructor, so it is
            // removed to let the newly chosen preset be restored next time.
            settings.ProcessLiveStates.Remove(processName); // Clear old live state
        });

        // For the global target the remembered id was written under the StringTable.GetString6()
        // key above, which the constructor reads back on start.
        if (message.TargetProcessId == 0)
        {
            // Apply changes to Global EQ tab
            _globalState.Bands = preset.Bands;
            _globalState.Enhancements = preset.Enhancements;
            _globalState.MasterGain = preset.MasterGain;

            // Update all non-linked pipelines
            foreach (var pipeline in _pipeline.GetAllPipelines())
            {
                if (!_processLinkedPresets.Contains(pipeline.ProcessId))
                {
                    pipeline.SwapParametersCleanly(() => {
                        var eq = pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
                        eq?.SetAllBands(preset.Bands);
                        ApplyEnhancements(pipeline, preset.Enhancements);
                        var gain = pipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
                        if (gain != null) gain.GainDb = ApplyCalibrationOffset(preset.MasterGain);
                    });
                }
            }
        }
        else
        {
            // Apply changes solely to the targeted pipeline
            _processLinkedPresets.Add(message.TargetProcessId);
            var targetPipeline = GetOrCreatePipelineForTarget(message, create: true);
            targetPipeline?.SwapParametersCleanly(() => {
                var eq = targetPipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
                eq?.SetAllBands(preset.Bands);
                ApplyEnhancements(targetPipeline, preset.Enhancements);
                var gc = targetPipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
                if (gc != null) gc.GainDb = ApplyCalibrationOffset(preset.MasterGain);
            });
        }

        return IpcResponse.Ok(message.MessageId, new { PresetId = preset.Id, PresetName = preset.Name });
    }

    /// <summary>
    /// Snapshots the global bands, enhancements and gain into a preset-shaped record stored as the
    /// live state under the StringTable.GetString6() key, and drops the remembered preset id for
    /// that key. On the next start the constructor therefore restores these edited values rather
    /// than a preset. Null bands or enhancements are stored as an empty list and default settings.
    /// </summary>
    private void SavePersistedEqState()
    {
        var state = new IxdaRia.Core.Models.EqualizerPreset
        {
            Id = StringTable.GetString35(),
            Name = "Custom",
            IsBuiltIn = true,
            MasterGain = _globalState.MasterGain,
            Bands = _globalState.Bands ?? new List<EqualizerBand>(),
            Enhancements = _globalState.Enhancements ?? new AudioEnhancementSettings()
        };

        _settingsManager.Update(settings =>
        {
            settings.ProcessLiveStates[StringTable.GetString6()] = state;
            settings.ProcessPresets.Remove(StringTable.GetString6());
        });
    }

    /// <summary>
    /// Reads a targeted pipeline's current DSP values back into a live state keyed by its process
    /// name, which OnPipelineCreated restores the next time that process gets a pipeline. Target 0
    /// returns success without writing, and the lookup does not create, so a process without a
    /// pipeline gets the failure from StringTable.GetString37().
    /// </summary>
    private IpcResponse HandleSaveCustomPreset(IpcMessage message)
    {
        if (message.TargetProcessId == 0)
            return IpcResponse.Ok(message.MessageId);

        var pipeline = GetOrCreatePipelineForTarget(message);
        if (pipeline == null)
            return IpcResponse.Fail(message.MessageId, StringTable.GetString37());

        var eq = pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
        var bass = pipeline.DspChain.Get<IxdaRia.DSP.Effects.BassEnhancer>();
        var voice = pipeline.DspChain.Get<IxdaRia.DSP.Effects.VoiceEnhancer>();
        var widener = pipeline.DspChain.Get<IxdaRia.DSP.Effects.StereoWidener>();
        var surround = pipeline.DspChain.Get<IxdaRia.DSP.Effects.VirtualSurround>();
        var compressor = pipeline.DspChain.Get<IxdaRia.DSP.Effects.DynamicRangeCompressor>();
        var smart = pipeline.DspChain.Get<IxdaRia.DSP.Effects.SmartVolume>();
        var gain = pipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
        var limiter = pipeline.DspChain.Get<IxdaRia.DSP.Effects.Limiter>();

        // A disabled bass, voice, surround or smart-volume stage is captured as 0 and a disabled
        // widener as 5, values that ApplyEnhancements does not treat as a request to enable those
        // stages through these fields.
        var liveState = new EqualizerPreset
        {
            Id = StringTable.GetString35(),
            Name = "Custom",
            IsBuiltIn = true,
            MasterGain = gain != null ? gain.GainDb - CalibrationOffsetDb : 0f,
            Bands = eq?.CurrentBands != null ? new List<EqualizerBand>(eq.CurrentBands) : new List<EqualizerBand>(),
            Enhancements = new AudioEnhancementSettings
            {
                BassEnhancementFrequency = bass?.Frequency ?? 60f,
                BassBoost = bass?.IsEnabled == true ? bass.Intensity : 0f,
                Clarity = voice?.IsEnabled == true ? voice.Intensity : 0f,
                Surround = surround?.IsEnabled == true ? surround.Intensity : 0f,
                StereoWideningAmount = widener?.IsEnabled == true ? widener.Width : 5f,
                CompressionThreshold = compressor?.ThresholdDb ?? -20f,
                CompressionRatio = compressor?.IsEnabled == true ? compressor.Ratio : 1f,
                CompressionAttack = compressor?.AttackMs ?? 5f,
                CompressionRelease = compressor?.ReleaseMs ?? 50f,
                CompressionMakeupGain = compressor?.IsEnabled == true ? compressor.MakeupGainDb : 0f,
                DynamicBoost = compressor?.IsEnabled == true ? compressor.MakeupGainDb : 0f,
                SmartVolumeIntensity = smart?.IsEnabled == true ? smart.Intensity : 0f,
                LimiterEnabled = limiter?.IsEnabled ?? true,
                LimiterCeiling = limiter?.CeilingDb ?? 0f,
                LimiterRelease = limiter?.ReleaseMs ?? 50f
            }
        };

        _settingsManager.Update(settings => settings.ProcessLiveStates[pipeline.ProcessName] = liveState);
        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// Sets bands, enhancements and the offset gain on one pipeline; it does not touch bypass, mute
    /// or the linked set. HandleResetProcessToGlobal calls it inside SwapParametersCleanly.
    /// </summary>
    public void ApplyPresetToPipeline(ProcessPipeline pipeline, EqualizerPreset preset)
    {
        var eq = pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
        eq?.SetAllBands(preset.Bands);
        ApplyEnhancements(pipeline, preset.Enhancements);
        var gc = pipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
        if (gc != null) gc.GainDb = ApplyCalibrationOffset(preset.MasterGain);
    }

    /// <summary>
    /// Sets one band's gain. On the global path the band is replaced only when Bands exists and the
    /// index is in range; the state is persisted and the index and gain are still forwarded to
    /// every unlinked equalizer either way.
    /// </summary>
    private IpcResponse HandleSetBandGain(IpcMessage message)
    {
        var command = message.GetPayload<BandGainPayload>();
        if (command == null)
            return IpcResponse.Fail(message.MessageId, "Invalid band gain payload.");

        if (message.TargetProcessId == 0)
        {
            // Apply to Global controller
            if (_globalState.Bands != null && command.BandIndex >= 0 && command.BandIndex < _globalState.Bands.Count)
            {
                _globalState.Bands = [.. _globalState.Bands]; // a copy: the list may be the active preset's own bands
                // A new band keeps the old frequency and Q; for index 2 and 3.5 dB only band 2's
                // gain becomes 3.5.
                _globalState.Bands[command.BandIndex] = new EqualizerBand(
                    _globalState.Bands[command.BandIndex].Frequency,
                    command.GainDb,
                    _globalState.Bands[command.BandIndex].Q);
            }

            // Persisting after each edit makes the edited values, not the preset, the ones
            // restored on the next start.
            SavePersistedEqState();

            // Propagate to all non-linked active processes
            foreach (var pipeline in _pipeline.GetAllPipelines())
            {
                if (!_processLinkedPresets.Contains(pipeline.ProcessId))
                {
                    pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>()?.SetBandGain(command.BandIndex, command.GainDb);
                }
            }
        }
        else
        {
            // Apply to targeted process and disable linkage so it doesn't inherit global
            _processLinkedPresets.Add(message.TargetProcessId);
            // The pipeline is created on demand, so a targeted edit can precede any audio from
            // that process.
            var eq = GetOrCreatePipelineForTarget(message, create: true)?.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
            eq?.SetBandGain(command.BandIndex, command.GainDb);
        }

        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// A null payload fails, while an empty list is passed on as given.
    /// </summary>
    private IpcResponse HandleSetAllBands(IpcMessage message)
    {
        var bands = message.GetPayload<List<EqualizerBand>>();
        if (bands == null)
            return IpcResponse.Fail(message.MessageId, "Invalid bands payload.");

        if (message.TargetProcessId == 0)
        {
            SetGlobalBands(bands);
        }
        else
        {
            // Apply to targeted process and disable linkage so it doesn't inherit global
            _processLinkedPresets.Add(message.TargetProcessId);
            var eq = GetOrCreatePipelineForTarget(message, create: true)?.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
            eq?.SetAllBands(bands);
        }

        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// Shared by HandleSetAllBands and HandleResetToFlat. The same list instance is stored
    /// globally, persisted and handed to every unlinked equalizer.
    /// </summary>
    private void SetGlobalBands(List<EqualizerBand> bands)
    {
        // Apply to Global controller
        _globalState.Bands = bands;
        SavePersistedEqState();

        // Propagate to all non-linked active processes
        foreach (var pipeline in _pipeline.GetAllPipelines())
        {
            if (!_processLinkedPresets.Contains(pipeline.ProcessId))
            {
                pipeline.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>()?.SetAllBands(bands);
            }
        }
    }

    /// <summary>
    /// Flat bands keep the active preset's frequencies and Q with zero gain, so a band at 1000 Hz,
    /// +4 dB, Q 1.4 becomes 1000 Hz, 0 dB, Q 1.4. Without an active preset nothing changes, and
    /// success is still returned.
    /// </summary>
    private IpcResponse HandleResetToFlat(IpcMessage message)
    {
        var preset = _presetManager.GetActivePreset();
        if (preset != null)
        {
            var flatBands = preset.Bands.Select(b => new EqualizerBand(b.Frequency, 0, b.Q)).ToList();
            if (message.TargetProcessId == 0)
            {
                SetGlobalBands(flatBands);
                return IpcResponse.Ok(message.MessageId);
            }
            var eq = GetOrCreatePipelineForTarget(message, create: true)?.DspChain.Get<IxdaRia.DSP.Filters.CascadingEqualizer>();
            eq?.SetAllBands(flatBands);
        }
        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// The payload is the UI gain in dB; a value of -3 sets each affected controller to 3 dB. Only
    /// the global path persists it.
    /// </summary>
    private IpcResponse HandleSetMasterGain(IpcMessage message)
    {
        var gainDb = message.GetPayload<float>();
        if (message.TargetProcessId == 0)
        {
            _globalState.MasterGain = gainDb;
            SavePersistedEqState();
            foreach (var pipeline in _pipeline.GetAllPipelines())
            {
                if (!_processLinkedPresets.Contains(pipeline.ProcessId))
                {
                    var gain = pipeline.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
                    if (gain != null) gain.GainDb = ApplyCalibrationOffset(gainDb);
                }
            }
        }
        else
        {
            _processLinkedPresets.Add(message.TargetProcessId);
            var gain = GetOrCreatePipelineForTarget(message, create: true)?.DspChain.Get<IxdaRia.DSP.Effects.GainController>();
            if (gain != null) gain.GainDb = ApplyCalibrationOffset(gainDb);
        }
        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// The global bypass flag is kept only in memory; unlinked pipelines created later pick it up
    /// in ApplyGlobalStateToPipeline.
    /// </summary>
    private IpcResponse HandleSetBypass(IpcMessage message)
    {
        var isBypassed = message.GetPayload<bool>();
        if (message.TargetProcessId == 0)
        {
            _globalState.IsBypassed = isBypassed;
            foreach (var pipeline in _pipeline.GetAllPipelines())
            {
                if (!_processLinkedPresets.Contains(pipeline.ProcessId))
                {
                    pipeline.IsBypassed = isBypassed;
                }
            }
        }
        else
        {
            _processLinkedPresets.Add(message.TargetProcessId);
            var pipeline = GetOrCreatePipelineForTarget(message, create: true);
            if (pipeline != null) pipeline.IsBypassed = isBypassed;
        }
        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// Works like HandleSetBypass, with the mute flag kept only in memory for the global target.
    /// </summary>
    private IpcResponse HandleSetMute(IpcMessage message)
    {
        var isMuted = message.GetPayload<bool>();
        if (message.TargetProcessId == 0)
        {
            _globalState.IsMuted = isMuted;
            foreach (var pipeline in _pipeline.GetAllPipelines())
            {
                if (!_processLinkedPresets.Contains(pipeline.ProcessId))
                {
                    pipeline.IsMuted = isMuted;
                }
            }
        }
        else
        {
            _processLinkedPresets.Add(message.TargetProcessId);
            var pipeline = GetOrCreatePipelineForTarget(message, create: true);
            if (pipeline != null) pipeline.IsMuted = isMuted;
        }
        return IpcResponse.Ok(message.MessageId);
    }

    private IpcResponse HandleSetEnhancements(IpcMessage message)
    {
        var enhancements = message.GetPayload<AudioEnhancementSettings>();
        // A payload that does not parse is answered with success and changes nothing.
        if (enhancements == null)
            return IpcResponse.Ok(message.MessageId);

        if (message.TargetProcessId == 0)
        {
            _globalState.Enhancements = enhancements;
            SavePersistedEqState();

            // Apply live updates to all non-linked pipelines
            foreach (var pipeline in _pipeline.GetAllPipelines())
            {
                if (!_processLinkedPresets.Contains(pipeline.ProcessId))
                {
                    ApplyEnhancements(pipeline, enhancements);
                }
            }

            // These log lines appear only when AudioEngineLogging is on; the targeted message
            // template from StringTable.GetString41() takes the process id as its argument.
            if (_settingsManager.Settings.AudioEngineLogging)
            {
                _logger.LogInformation(StringTable.GetString40());
            }
        }
        else
        {
            _processLinkedPresets.Add(message.TargetProcessId);
            var pipeline = GetOrCreatePipelineForTarget(message, create: true);
            if (pipeline != null)
            {
                ApplyEnhancements(pipeline, enhancements);
                if (_settingsManager.Settings.AudioEngineLogging)
                {
                    _logger.LogInformation(StringTable.GetString41(), message.TargetProcessId);
                }
            }
        }

        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// Moves a process back under the global state: it unlinks the id, reapplies the global values
    /// including bypass and mute, and removes the live state and remembered preset stored under the
    /// pipeline's process name. The lookup does not create, so without a pipeline only the unlink
    /// happens. Target 0 is a no-op that still returns success.
    /// </summary>
    private IpcResponse HandleResetProcessToGlobal(IpcMessage message)
    {
        if (message.TargetProcessId != 0)
        {
            _processLinkedPresets.Remove(message.TargetProcessId);
            var pipeline = GetOrCreatePipelineForTarget(message);
            if (pipeline != null)
            {
                // This preset only carries the global values to ApplyPresetToPipeline; its id and
                // name are never set.
                var defaults = new EqualizerPreset
                {
                    MasterGain = _globalState.MasterGain,
                    Bands = _globalState.Bands ?? new List<EqualizerBand>(),
                    Enhancements = _globalState.Enhancements ?? new AudioEnhancementSettings()
                };
                pipeline.SwapParametersCleanly(() => ApplyPresetToPipeline(pipeline, defaults));
                pipeline.IsBypassed = _globalState.IsBypassed;
                pipeline.IsMuted = _globalState.IsMuted;
            }

            _settingsManager.Update(settings =>
            {
                if (pipeline != null)
                {
                    settings.ProcessLiveStates.Remove(pipeline.ProcessName);
                    settings.ProcessPresets.Remove(pipeline.ProcessName);
                }
            });
        }
        return IpcResponse.Ok(message.MessageId);
    }

    private IpcResponse HandleGetDevices(IpcMessage message)
    {
        var devices = _deviceManager.GetPlaybackDevices();
        return IpcResponse.Ok(message.MessageId, devices);
    }

    /// <summary>
    /// If audio is running, only the output device changes. Otherwise the pipeline is started with
    /// the virtual cable as the capture device when one is found, else the default device, and the
    /// chosen device as output.
    /// </summary>
    private IpcResponse HandleSetOutputDevice(IpcMessage message)
    {
        var deviceId = message.GetPayload<string>();
        if (string.IsNullOrEmpty(deviceId))
            return IpcResponse.Fail(message.MessageId, StringTable.GetString42());

        var device = _deviceManager.GetMMDevice(deviceId);
        if (device == null)
            return IpcResponse.Fail(message.MessageId, StringTable.GetString43());

        if (_pipeline.IsRunning)
        {
            _pipeline.SetOutputDevice(device);
        }
        else
        {
            // A console logger factory is created just for VirtualCableManager and disposed when
            // the method returns.
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            var captureDevice = new VirtualCableManager(_deviceManager, loggerFactory.CreateLogger<VirtualCableManager>()).GetVirtualCableDevice()
                ?? _deviceManager.GetDefaultMMDevice();
            _pipeline.Start(captureDevice, device);
        }

        return IpcResponse.Ok(message.MessageId);
    }

    private IpcResponse HandleGetPresets(IpcMessage message)
    {
        var presets = _presetManager.GetAllPresets();
        return IpcResponse.Ok(message.MessageId, presets);
    }

    /// <summary>
    /// Only changes the active preset in the store; unlike HandleSetPreset, it leaves the global
    /// state, pipelines and settings as they are.
    /// </summary>
    private IpcResponse HandleSetActivePreset(IpcMessage message)
    {
        var presetId = message.GetPayload<string>();
        if (!string.IsNullOrEmpty(presetId))
        {
            if (!_presetManager.SetActivePreset(presetId))
                return IpcResponse.Fail(message.MessageId, "Preset not found.");
            return IpcResponse.Ok(message.MessageId);
        }
        return IpcResponse.Fail(message.MessageId, "Missing Preset ID.");
    }

    /// <summary>
    /// Saves the preset and makes it active. Its own catch replaces the exception text with the
    /// message from StringTable.GetString46(). The preset id is returned to the client.
    /// </summary>
    private IpcResponse HandleSavePreset(IpcMessage message)
    {
        try
        {
            var preset = message.GetPayload<EqualizerPreset>();
            if (preset == null)
                return IpcResponse.Fail(message.MessageId, "Invalid preset payload.");

            _presetManager.SavePreset(preset);
            _presetManager.SetActivePreset(preset.Id);
            return IpcResponse.Ok(message.MessageId, preset.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, StringTable.GetString46());
            return IpcResponse.Fail(message.MessageId, StringTable.GetString46());
        }
    }

    private IpcResponse HandleUpdatePreset(IpcMessage message)
    {
        var preset = message.GetPayload<EqualizerPreset>();
        // Payloads marked IsBuiltIn are rejected before anything is saved.
        if (preset == null || preset.IsBuiltIn)
            return IpcResponse.Fail(message.MessageId, "Cannot update built-in preset or empty payload.");

        try
        {
            _presetManager.SavePreset(preset);
            _presetManager.SetActivePreset(preset.Id);
            return IpcResponse.Ok(message.MessageId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling UpdatePreset");
            return IpcResponse.Fail(message.MessageId, "Failed to update preset.");
        }
    }

    private IpcResponse HandleDeletePreset(IpcMessage message)
    {
        // Any non-empty id is passed to DeletePreset and reported as success.
        var presetId = message.GetPayload<string>();
        if (!string.IsNullOrEmpty(presetId))
        {
            _presetManager.DeletePreset(presetId);
            return IpcResponse.Ok(message.MessageId);
        }
        return IpcResponse.Fail(message.MessageId, "Missing Preset ID.");
    }

    private IpcResponse HandleCreateCustomPreset(IpcMessage message)
    {
        try
        {
            // The payload is itself a JSON string, deserialized a second time with
            // IpcMessage.Options. A null string makes JsonSerializer.Deserialize throw, which the
            // catch turns into a failure. The preset is saved but not made active.
            var json = message.GetPayload<string>();
            var preset = JsonSerializer.Deserialize<EqualizerPreset>(json!, IpcMessage.Options);
            if (preset == null || string.IsNullOrWhiteSpace(preset.Id) || string.IsNullOrWhiteSpace(preset.Name))
                return IpcResponse.Fail(message.MessageId, "Invalid preset data.");
            _presetManager.SavePreset(preset);
            return IpcResponse.Ok(message.MessageId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling CreateCustomPreset");
            return IpcResponse.Fail(message.MessageId, "Failed to create preset.");
        }
    }

    /// <summary>
    /// For target 0 a single global peak and RMS value is copied to both channels, with the
    /// spectrum from GetDisplaySpectrum(64) when a global analyzer exists and an empty array
    /// otherwise. A target without a pipeline gets a default AudioLevelData rather than a failure,
    /// and no pipeline is created.
    /// </summary>
    private IpcResponse HandleGetLevels(IpcMessage message)
    {
        if (message.TargetProcessId == 0)
        {
            _pipeline.GlobalFftAnalyzer?.ComputeSpectrum(); // measures the peak and RMS read below
            var globalData = new AudioLevelData
            {
                ProcessId = 0,
                PeakLeft = _pipeline.GlobalPeakLevel,
                PeakRight = _pipeline.GlobalPeakLevel,
                RmsLeft = _pipeline.GlobalRmsLevel,
                RmsRight = _pipeline.GlobalRmsLevel,
                SpectrumData = Array.Empty<float>()
            };

            if (_pipeline.GlobalFftAnalyzer != null)
            {
                globalData.SpectrumData = _pipeline.GlobalFftAnalyzer.GetDisplaySpectrum(64);
            }

            return IpcResponse.Ok(message.MessageId, globalData);
        }

        var pipeline = GetOrCreatePipelineForTarget(message);
        if (pipeline != null)
        {
            var levels = pipeline.CurrentLevels;
            // The spectrum is computed before it is read, so the data reflects the latest audio.
            pipeline.FftAnalyzer.ComputeSpectrum();
            levels.SpectrumData = pipeline.FftAnalyzer.GetDisplaySpectrum(64);
            return IpcResponse.Ok(message.MessageId, levels);
        }

        return IpcResponse.Ok(message.MessageId, new AudioLevelData());
    }

    private IpcResponse HandleGetSettings(IpcMessage message)
    {
        return IpcResponse.Ok(message.MessageId, _settingsManager.Settings);
    }

    /// <summary>
    /// Only the listed fields are copied, so per-process presets, live states, last-seen times and
    /// AudioEngineLogging keep their stored values. The buffer size is also pushed to the running
    /// pipeline, and the start-with-Windows choice is applied through SetStartWithWindows.
    /// </summary>
    private IpcResponse HandleUpdateSettings(IpcMessage message)
    {
        var newSettings = message.GetPayload<AppSettings>();
        if (newSettings == null)
            return IpcResponse.Fail(message.MessageId, "Invalid settings payload.");

        _settingsManager.Update(settings =>
        {
            settings.Theme = newSettings.Theme;
            settings.StartWithWindows = newSettings.StartWithWindows;
            settings.LaunchMinimized = newSettings.LaunchMinimized;
            settings.MinimizeToTray = newSettings.MinimizeToTray;
            settings.CloseToTray = newSettings.CloseToTray;
            settings.EqualizerMode = newSettings.EqualizerMode;
            settings.PerformanceMode = newSettings.PerformanceMode;
            settings.BufferSizeMs = newSettings.BufferSizeMs;
            settings.VisualizerRefreshRate = newSettings.VisualizerRefreshRate;
        });

        _pipeline.BufferSizeMs = newSettings.BufferSizeMs;
        _settingsManager.SetStartWithWindows(newSettings.StartWithWindows);

        return IpcResponse.Ok(message.MessageId);
    }

    private IpcResponse HandleRestartAudio(IpcMessage message)
    {
        _pipeline.Restart();
        return IpcResponse.Ok(message.MessageId);
    }

    private IpcResponse HandleGetAudioSessions(IpcMessage message)
    {
        var sessions = _sessionManager.GetActiveAudioSessions();
        return IpcResponse.Ok(message.MessageId, sessions);
    }

    private IpcResponse HandleShutdownService(IpcMessage message)
    {
        // Environment.Exit ends the process, so the return below does not run.
        Environment.Exit(0);
        return IpcResponse.Ok(message.MessageId);
    }

    /// <summary>
    /// Maps one settings object onto up to seven DSP stages, skipping any stage the chain does not
    /// contain. For several stages a simple positive field (BassBoost, Clarity, Surround,
    /// DynamicBoost, SmartVolumeIntensity) takes precedence over the matching intensity field, and
    /// any of them can enable the stage even when its toggle is off.
    /// </summary>
    private static void ApplyEnhancements(ProcessPipeline pipeline, AudioEnhancementSettings enh)
    {
        var chain = pipeline.DspChain;

        // 1. Dynamic Range Compressor
        var compressor = chain.Get<IxdaRia.DSP.Effects.DynamicRangeCompressor>();
        if (compressor != null)
        {
            // Primary trigger: dedicated toggle OR any compression-related feature enabled OR non-default threshold
            compressor.IsEnabled = enh.CompressionEnabled || enh.DynamicBoost > 0 || (enh.CompressionThreshold < 0 && enh.CompressionThreshold > -61);
            compressor.ThresholdDb = enh.CompressionThreshold;
            compressor.Ratio = enh.CompressionRatio;
            compressor.AttackMs = enh.CompressionAttack;
            compressor.ReleaseMs = enh.CompressionRelease;
            // A DynamicBoost of 4 gives 10 dB of makeup gain; with no boost the explicit makeup
            // gain is used.
            compressor.MakeupGainDb = enh.DynamicBoost > 0 ? enh.DynamicBoost * 2.5f : enh.CompressionMakeupGain;
        }

        // 2. Limiter
        var limiter = chain.Get<IxdaRia.DSP.Effects.Limiter>();
        if (limiter != null)
        {
            limiter.IsEnabled = enh.LimiterEnabled;
            limiter.CeilingDb = enh.LimiterCeiling;
            limiter.ReleaseMs = enh.LimiterRelease;
        }

        // 3. Bass Enhancer
        var bass = chain.Get<IxdaRia.DSP.Effects.BassEnhancer>();
        if (bass != null)
        {
            bass.IsEnabled = enh.BassEnhancementEnabled || enh.BassBoost > 0;
            // A BassBoost of 0.5 overrides BassEnhancementIntensity; at 0 the intensity field is
            // used.
            bass.Intensity = enh.BassBoost > 0 ? enh.BassBoost : enh.BassEnhancementIntensity;
            bass.Frequency = enh.BassEnhancementFrequency;
        }

        // 4. Voice/Clarity Enhancer
        var voice = chain.Get<IxdaRia.DSP.Effects.VoiceEnhancer>();
        if (voice != null)
        {
            voice.IsEnabled = enh.VoiceEnhancementEnabled || enh.Clarity > 0 || enh.DialogueEnhancementIntensity > 0;
            // Clarity takes precedence over DialogueEnhancementIntensity when positive.
            voice.Intensity = enh.Clarity > 0 ? enh.Clarity : enh.DialogueEnhancementIntensity;
        }

        // 5. Stereo Widener
        var widener = chain.Get<IxdaRia.DSP.Effects.StereoWidener>();
        if (widener != null)
        {
            widener.IsEnabled = enh.StereoWideningEnabled || enh.StereoWideningAmount != 5.0f || enh.Ambience > 0;
            // Width 5 is treated as neutral: an amount of 7 gives width 7, while an amount of 5
            // with Ambience 3 gives 5 + 1.5 = 6.5.
            widener.Width = enh.StereoWideningAmount != 5.0f ? enh.StereoWideningAmount : (5.0f + (enh.Ambience / 2.0f));
        }

        // 6. Virtual Surround
        var surround = chain.Get<IxdaRia.DSP.Effects.VirtualSurround>();
        if (surround != null)
        {
            surround.IsEnabled = enh.VirtualSurroundEnabled || enh.Surround > 0;
            // Surround takes precedence over VirtualSurroundIntensity when positive.
            surround.Intensity = enh.Surround > 0 ? enh.Surround : enh.VirtualSurroundIntensity;
        }

        // 7. Smart Volume
        var smart = chain.Get<IxdaRia.DSP.Effects.SmartVolume>();
        if (smart != null)
        {
            smart.IsEnabled = enh.SmartVolumeEnabled || enh.SmartVolumeIntensity > 0 || enh.DynamicBoost > 0;
            smart.Intensity = enh.SmartVolumeIntensity > 0 ? enh.SmartVolumeIntensity : (enh.DynamicBoost > 0 ? enh.DynamicBoost : 0);
            // DynamicBoost also drives smart volume: a boost of 5 with no intensity set gives
            // intensity 5 and a target of -12 + 4 = -8 dB; without a boost the target is -18 dB.
            smart.TargetDb = enh.DynamicBoost > 0 ? -12f + (enh.DynamicBoost * 0.8f) : -18f;
        }
    }

    /// <summary>
    /// A mutable holder for the global state, read and written in place by the handlers above.
    /// </summary>
    private class PipelineDefaults
    {
        public List<EqualizerBand>? Bands;
        public AudioEnhancementSettings? Enhancements;
        public float MasterGain;
        public bool IsBypassed;
        public bool IsMuted;
        public string DefaultId = StringTable.GetString8();
        public string DefaultName = StringTable.GetString62();
    }
}
