using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using IxdaRia.Audio.Pipeline;
using IxdaRia.Core.Constants;
using IxdaRia.Core.IPC;
using IxdaRia.Core.Models;
using IxdaRia.DSP.Effects;
using IxdaRia.DSP.Filters;
using IxdaRia.Service.Presets;
using IxdaRia.Service.Settings;

namespace IxdaRia.Tests;

/// <summary>Each command through CommandHandler, with a real AudioPipeline, presets and settings in a temporary folder.</summary>
public class CommandHandlerTests
{
    /// <summary>
    /// Settings for a single program are stored by process name. Running pipelines under the test's
    /// own name makes them pick up that program's saved preset and live state.
    /// </summary>
    private static readonly uint Self = (uint)Environment.ProcessId;
    private static readonly string SelfName = Process.GetCurrentProcess().ProcessName;

    private static JsonElement Payload(IpcResponse response) => JsonDocument.Parse(response.Payload!).RootElement;
    private static float[] Gains(IEnumerable<EqualizerBand> bands) => bands.Select(b => b.Gain).ToArray();
    private static float[] Gains(ProcessPipeline pipeline) => Gains(pipeline.DspChain.Get<CascadingEqualizer>()!.CurrentBands);
    /// <summary>
    /// Single throws if no built-in preset has that name, or if more than one does.
    /// </summary>
    private static EqualizerPreset Preset(string name) => DefaultPresets.GetAll().Single(p => p.Name == name);

    /// <summary>
    /// A flat ten-band set with one band changed; for example, Bands(2, 3) sets band 2 to 3 and
    /// leaves the others at 0.
    /// </summary>
    private static List<EqualizerBand> Bands(int index, float gain)
    {
        var bands = FrequencyBands.CreateTenBandFlat();
        bands[index].Gain = gain;
        return bands;
    }

    [Fact]
    public void GetStatus_reports_running_state_active_preset_bands_and_output_device()
    {
        using var service = new ServiceHarness();
        service.StartAudio();

        var status = Payload(service.Send(IpcCommand.GetStatus));

        Assert.True(status.GetProperty("IsRunning").GetBoolean());
        Assert.Equal("Flat", status.GetProperty("PresetName").GetString());
        Assert.Equal(10, status.GetProperty("Bands").GetArrayLength());
        Assert.Equal("Speakers (Test Audio)", status.GetProperty("OutputDeviceName").GetString());
    }

    [Fact]
    public void Devices_are_listed_without_hidden_ones_and_SetOutputDevice_starts_or_switches_the_output()
    {
        var dir = Directory.CreateTempSubdirectory("ixdaria").FullName;
        // Hiding the speakers leaves the cable as the only listed device.
        File.WriteAllText(Path.Combine(dir, IpcTransport.DeviceHiddenFileName), $"[\"{TestSupport.SpeakersId}\"]");
        using var service = new ServiceHarness(dir);

        var cable = Assert.Single(service.Send(IpcCommand.GetDevices).GetPayload<List<AudioDeviceInfo>>()!);
        Assert.True(cable.IsVirtualDevice);

        // When the pipeline is not running, SetOutputDevice starts it; once it is running, the
        // same command switches devices.
        Assert.True(service.Send(IpcCommand.SetOutputDevice, TestSupport.CableId).Success); // not running: starts
        Assert.True(service.Pipeline.IsRunning);
        Assert.Equal(cable.Name, Payload(service.Send(IpcCommand.GetStatus)).GetProperty("OutputDeviceName").GetString());
        Assert.True(service.Send(IpcCommand.SetOutputDevice, TestSupport.SpeakersId).Success); // running: switches
        Assert.Equal(TestSupport.SpeakersId, service.Send(IpcCommand.GetActiveDevice).GetPayload<string>());

        // An unknown id and an empty id fail with different messages.
        Assert.Equal("Device not found.", service.Send(IpcCommand.SetOutputDevice, "unknown").Error);
        Assert.Equal("Missing device ID.", service.Send(IpcCommand.SetOutputDevice, "").Error);
    }

    [Fact]
    public void SetPreset_globally_persists_under_the_global_key_and_reaches_only_pipelines_not_linked_to_a_preset()
    {
        using var service = new ServiceHarness();
        var (free, _) = service.StartPipeline(101, "free");
        var (linked, _) = service.StartPipeline(Self, SelfName);

        // Music, sent for this program, links it to a preset. The global Gaming that follows then
        // reaches only pipeline 101.
        Assert.True(service.Send(IpcCommand.SetPreset, Preset("Music").Id, Self).Success);
        Assert.True(service.Send(IpcCommand.SetPreset, Preset("Gaming").Id).Success);

        Assert.Equal(Gains(Preset("Gaming").Bands), Gains(free));
        Assert.Equal(Gains(Preset("Music").Bands), Gains(linked));
        var saved = new SettingsManager(service.Dir).Settings.ProcessPresets;
        // The global preset is persisted under ProcessState.DefaultKey, beside the per-name
        // entries.
        Assert.Equal(Preset("Gaming").Id, saved[ProcessState.DefaultKey]);
        Assert.Equal(Preset("Music").Id, saved[SelfName]);
        Assert.Equal("Preset not found.", service.Send(IpcCommand.SetPreset, "unknown").Error);
    }

    [Fact]
    public void Custom_presets_are_saved_updated_and_deleted_and_survive_a_restart()
    {
        using var service = new ServiceHarness();
        var presets = service.Send(IpcCommand.GetPresets).GetPayload<List<EqualizerPreset>>()!;
        Assert.Equal(DefaultPresets.GetAll().Select(p => p.Id), presets.Select(p => p.Id));
        Assert.Equal("Flat", presets[0].Name);

        var mine = new EqualizerPreset { Name = "Mine", Bands = Bands(2, 3) };
        Assert.Equal(mine.Id, service.Send(IpcCommand.SavePreset, mine).GetPayload<string>());
        mine.Name = "Mine v2";
        Assert.True(service.Send(IpcCommand.UpdatePreset, mine).Success);
        // presets[1] is a built-in preset, and UpdatePreset refuses it.
        Assert.False(service.Send(IpcCommand.UpdatePreset, presets[1]).Success);
        var other = new EqualizerPreset { Name = "Other" };
        // CreateCustomPreset takes the preset as a JSON string; a blank name is rejected even
        // though the JSON is well formed.
        Assert.True(service.Send(IpcCommand.CreateCustomPreset, JsonSerializer.Serialize(other, IpcMessage.Options)).Success);
        Assert.Equal("Invalid preset data.", service.Send(IpcCommand.CreateCustomPreset, JsonSerializer.Serialize(new EqualizerPreset { Name = " " })).Error);

        // A fresh PresetManager over the same folder stands in for a service restart.
        var restarted = new PresetManager(Path.Combine(service.Dir, IpcTransport.PresetsFolderName));
        Assert.Equal("Mine v2", restarted.GetPreset(mine.Id)!.Name);
        Assert.Equal(3f, restarted.GetPreset(mine.Id)!.Bands[2].Gain);
        Assert.NotNull(restarted.GetPreset(other.Id));

        Assert.Equal(mine.Id, service.Presets.GetActivePreset()!.Id);
        Assert.True(service.Send(IpcCommand.DeletePreset, mine.Id).Success);
        // Deleting the active preset falls back to Flat.
        Assert.Equal(PresetManager.FlatPresetId, service.Presets.GetActivePreset()!.Id);
        Assert.Null(new PresetManager(Path.Combine(service.Dir, IpcTransport.PresetsFolderName)).GetPreset(mine.Id));
    }

    [Fact]
    public void An_exported_preset_imports_as_a_new_custom_copy()
    {
        using var service = new ServiceHarness();
        var file = Path.Combine(service.Dir, "music.json");

        Assert.True(service.Presets.ExportPreset(Preset("Music").Id, file));
        var imported = service.Presets.ImportPreset(file)!;

        // An import gets a new id and is never built-in, so it cannot collide with the preset it
        // was exported from.
        Assert.NotEqual(Preset("Music").Id, imported.Id);
        Assert.False(imported.IsBuiltIn);
        Assert.Equal(Gains(Preset("Music").Bands), Gains(imported.Bands));
        Assert.Contains(service.Presets.GetCustomPresets(), p => p.Id == imported.Id);
        Assert.False(service.Presets.ExportPreset("unknown", file));
        Assert.Null(service.Presets.ImportPreset(Path.Combine(service.Dir, "missing.json")));
    }

    [Fact]
    public void Global_band_and_gain_changes_reach_unlinked_pipelines_persist_as_live_state_and_leave_the_preset_alone()
    {
        using var service = new ServiceHarness();
        var (pipeline, _) = service.StartPipeline(101, "free");

        service.Send(IpcCommand.SetPreset, Preset("Music").Id);
        service.Send(IpcCommand.SetBandGain, new BandGainPayload { BandIndex = 9, GainDb = -4 });
        service.Send(IpcCommand.SetMasterGain, 2f);

        var expected = Gains(Preset("Music").Bands);
        // Expected result: the Music gains, with band 9 overridden to -4.
        expected[9] = -4;
        Assert.Equal(expected, Gains(pipeline));
        Assert.Equal(8f, pipeline.DspChain.Get<GainController>()!.GainDb, 0.1f); // +6 dB calibration
        var live = new SettingsManager(service.Dir).Settings.ProcessLiveStates[ProcessState.DefaultKey];
        Assert.Equal(expected, Gains(live.Bands));
        Assert.Equal(2f, live.MasterGain);
        // Live changes are stored as process state; the preset they started from keeps its gains.
        Assert.Equal(Gains(Preset("Music").Bands), Gains(service.Presets.GetPreset(Preset("Music").Id)!.Bands));

        service.Send(IpcCommand.SetAllBands, Bands(0, 5));
        Assert.Equal(Gains(Bands(0, 5)), Gains(pipeline));
        Assert.Equal(Gains(Bands(0, 5)), Gains(new SettingsManager(service.Dir).Settings.ProcessLiveStates[ProcessState.DefaultKey].Bands));

        service.Send(IpcCommand.ResetToFlat);
        Assert.All(Gains(pipeline), g => Assert.Equal(0f, g));
        Assert.All(Gains(new SettingsManager(service.Dir).Settings.ProcessLiveStates[ProcessState.DefaultKey].Bands), g => Assert.Equal(0f, g));
    }

    [Fact]
    public void Band_and_gain_changes_for_one_process_leave_the_others_alone_and_ResetToFlat_clears_them()
    {
        using var service = new ServiceHarness();
        var (target, _) = service.StartPipeline(201, "target");
        var (other, _) = service.StartPipeline(202, "other");

        service.Send(IpcCommand.SetAllBands, Bands(0, 5), 201);
        service.Send(IpcCommand.SetBandGain, new BandGainPayload { BandIndex = 9, GainDb = -4 }, 201);
        service.Send(IpcCommand.SetMasterGain, 2f, 201);

        var expected = Gains(Bands(0, 5));
        expected[9] = -4;
        Assert.Equal(expected, Gains(target));
        Assert.Equal(8f, target.DspChain.Get<GainController>()!.GainDb, 0.1f);
        // Changes sent for process 201 leave pipeline 202 flat and at its default gain.
        Assert.All(Gains(other), g => Assert.Equal(0f, g));
        Assert.Equal(0f, other.DspChain.Get<GainController>()!.GainDb, 0.1f);

        service.Send(IpcCommand.ResetToFlat, null, 201);
        Assert.All(Gains(target), g => Assert.Equal(0f, g));
    }

    [Fact]
    public void A_bypassed_pipeline_passes_audio_unchanged_and_a_muted_one_outputs_silence()
    {
        using var service = new ServiceHarness();
        var (pipeline, capture) = service.StartPipeline(101, "free");
        // Band 5 at +12 ensures the processed output differs measurably from the input once bypass
        // is off.
        service.Send(IpcCommand.SetAllBands, Bands(5, 12));
        var input = DspTests.Sine(1000, frames: 4800);

        service.Send(IpcCommand.SetBypass, true);
        capture.Feed(input);
        // Under bypass, the output matches the input sample for sample.
        Assert.Equal(input, TestSupport.ReadOutput(pipeline, input.Length));

        service.Send(IpcCommand.SetBypass, false);
        capture.Feed(input);
        Assert.NotEqual(input, TestSupport.ReadOutput(pipeline, input.Length));

        service.Send(IpcCommand.SetMute, true);
        capture.Feed(input);
        Assert.All(TestSupport.ReadOutput(pipeline, input.Length), s => Assert.Equal(0f, s));
    }

    [Fact]
    public void SetEnhancements_reaches_the_effect_parameters_as_they_are_mapped()
    {
        using var service = new ServiceHarness();
        var (pipeline, _) = service.StartPipeline(101, "free");

        service.Send(IpcCommand.SetEnhancements, new AudioEnhancementSettings
        {
            BassBoost = 7, Clarity = 4, Surround = 3, Ambience = 2, DynamicBoost = 2, LimiterCeiling = -1
        });

        // The expected values pin the service's mapping from enhancement settings to effect
        // parameters; a change to the mapping must change them too.
        var chain = pipeline.DspChain;
        Assert.True(chain.Get<BassEnhancer>()!.IsEnabled);
        Assert.Equal(7f, chain.Get<BassEnhancer>()!.Intensity);
        Assert.Equal(4f, chain.Get<VoiceEnhancer>()!.Intensity);
        Assert.True(chain.Get<VirtualSurround>()!.IsEnabled);
        Assert.Equal(3f, chain.Get<VirtualSurround>()!.Intensity);
        Assert.Equal(6f, chain.Get<StereoWidener>()!.Width);
        Assert.True(chain.Get<DynamicRangeCompressor>()!.IsEnabled);
        Assert.Equal(5f, chain.Get<DynamicRangeCompressor>()!.MakeupGainDb);
        Assert.Equal(2f, chain.Get<SmartVolume>()!.Intensity);
        Assert.Equal(-10.4f, chain.Get<SmartVolume>()!.TargetDb, 0.01f);
        Assert.Equal(-1f, chain.Get<Limiter>()!.CeilingDb);
        Assert.Equal(7f, new SettingsManager(service.Dir).Settings.ProcessLiveStates[ProcessState.DefaultKey].Enhancements.BassBoost); // kept for a restart
    }

    [Fact]
    public void A_programs_saved_live_state_comes_back_for_its_new_pipeline_until_reset_to_global()
    {
        using var service = new ServiceHarness();
        var (pipeline, _) = service.StartPipeline(Self, SelfName);
        service.Send(IpcCommand.SetAllBands, Bands(3, 6), Self);
        service.Send(IpcCommand.SetMasterGain, 2f, Self);
        service.Send(IpcCommand.SetEnhancements, new AudioEnhancementSettings { StereoWideningEnabled = true, StereoWideningAmount = 8 }, Self);

        // With a null payload, the program's current bands, gain and enhancements are stored under
        // its process name.
        service.Send(IpcCommand.SaveCustomPreset, null, Self);
        Assert.Equal(Gains(Bands(3, 6)), Gains(service.Settings.Settings.ProcessLiveStates[SelfName].Bands));

        // A new pipeline of the same program: AudioPipeline raises PipelineCreated once its process-loopback capture runs (Windows only).
        var reborn = new ProcessPipeline(999, SelfName, TestSupport.Format);
        // A field-like event keeps its handlers in a private field of the same name. Reading that
        // field lets the test raise PipelineCreated itself.
        var created = (EventHandler<ProcessPipeline>)typeof(AudioPipeline)
            .GetField(nameof(AudioPipeline.PipelineCreated), BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(service.Pipeline)!;
        created(service.Pipeline, reborn);
        // The new pipeline has a different id (999) but the same name, so it gets the saved state
        // by name.
        Assert.Equal(Gains(Bands(3, 6)), Gains(reborn));
        Assert.Equal(8f, reborn.DspChain.Get<GainController>()!.GainDb, 0.1f);
        Assert.Equal(8f, reborn.DspChain.Get<StereoWidener>()!.Width);
        // Only stereo widening was set, so surround stays off in the restored state.
        Assert.False(reborn.DspChain.Get<VirtualSurround>()!.IsEnabled);

        service.Send(IpcCommand.SetMute, true, Self);
        // Resetting removes the program's saved state, flattens its bands and makes it follow the
        // global mute again.
        service.Send(IpcCommand.ResetProcessToGlobal, null, Self);
        Assert.False(service.Settings.Settings.ProcessLiveStates.ContainsKey(SelfName));
        Assert.All(Gains(pipeline), g => Assert.Equal(0f, g));
        Assert.False(pipeline.IsMuted); // follows the global mute again
    }

    [Fact]
    public void GetLevels_follows_the_audio_of_one_process_and_of_the_master_output()
    {
        using var service = new ServiceHarness();
        service.Pipeline.Start(); // mixer and analyzer, no output device
        var (_, capture) = service.StartPipeline(101, "free");
        var sine = DspTests.Sine(1000, 0.5f, 4800);

        capture.Feed(sine);
        var levels = service.Send(IpcCommand.GetLevels, null, 101).GetPayload<AudioLevelData>()!;
        // A sine of amplitude 0.5 has a peak of 0.5 and an RMS of 0.5/√2 ≈ 0.354, and
        // 20·log10(0.5) ≈ -6.02 dB.
        Assert.Equal(0.5f, levels.PeakLeft, 0.02f);
        Assert.Equal(0.354f, levels.RmsRight, 0.02f);
        Assert.Equal(-6f, levels.PeakDb, 0.3f);
        Assert.Equal(64, levels.SpectrumData!.Length);

        service.Pipeline.GlobalFftAnalyzer!.AddSamples(sine, 2);
        var master = service.Send(IpcCommand.GetLevels).GetPayload<AudioLevelData>()!;
        Assert.Equal(0.5f, master.PeakLeft, 0.02f);
        // A 1 kHz tone at amplitude 0.5 should push at least one spectrum value above 0.5.
        Assert.Contains(master.SpectrumData!, v => v > 0.5f);
    }

    [Fact]
    public void UpdateSettings_round_trips_through_GetSettings_and_the_settings_file()
    {
        using var service = new ServiceHarness();
        var settings = service.Send(IpcCommand.GetSettings).GetPayload<AppSettings>()!;
        settings.Theme = "Light";
        settings.BufferSizeMs = 20;

        Assert.True(service.Send(IpcCommand.UpdateSettings, settings).Success);

        Assert.Equal("Light", service.Send(IpcCommand.GetSettings).GetPayload<AppSettings>()!.Theme);
        Assert.Equal("Light", new SettingsManager(service.Dir).Settings.Theme);
        // The new buffer size reaches the pipeline, not only the settings file.
        Assert.Equal(20, service.Pipeline.BufferSizeMs);
    }

    [Fact]
    public void RestartAudio_restarts_the_output_GetAudioSessions_lists_the_playing_programs_and_unknown_commands_fail()
    {
        using var service = new ServiceHarness();
        service.StartAudio();
        int starts = 0;
        // Subscribing after StartAudio means only the start caused by RestartAudio is counted.
        service.Pipeline.Started += (_, _) => starts++;

        Assert.True(service.Send(IpcCommand.RestartAudio).Success);
        Assert.Equal(1, starts);
        Assert.Equal("Speakers (Test Audio)", service.Pipeline.OutputDevice!.FriendlyName);

        var sessions = service.Send(IpcCommand.GetAudioSessions).GetPayload<List<AudioSessionInfo>>()!;
        // The list includes the test's own process, with its real id and name.
        Assert.Contains(sessions, s => s.ProcessId == Self && s.ProcessName == SelfName);

        // GetVolume has no handler, so the command fails with its name in the error.
        Assert.Equal("Unknown command: GetVolume", service.Send(IpcCommand.GetVolume).Error);
    }
}
