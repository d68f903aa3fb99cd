/*
 * Builds the service's settings, presets, device manager and command handler over one temporary
 * folder and one AudioPipeline, so that tests can drive the service without a host. Tests send
 * commands straight to the handler with Send, or hand the Handler to a pipe server. StartPipeline
 * and StartAudio start audio on a fake capture or on the test endpoints.
 */
using IxdaRia.Audio.Devices;
using IxdaRia.Audio.Pipeline;
using IxdaRia.Core.IPC;
using IxdaRia.Service.IPC;
using IxdaRia.Service.Presets;
using IxdaRia.Service.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxdaRia.Tests;

/// <summary>The service's parts joined as AudioProcessingWorker joins them, in a temporary folder.</summary>
internal sealed class ServiceHarness : IDisposable
{
    public string Dir { get; }
    public AudioPipeline Pipeline { get; } = new();
    public AudioDeviceManager Devices { get; }
    public PresetManager Presets { get; }
    public SettingsManager Settings { get; }
    public CommandHandler Handler { get; }

    public ServiceHarness(string? dir = null)
    {
        // Each harness gets a fresh folder unless the caller passes one in.
        Dir = dir ?? Directory.CreateTempSubdirectory("ixdaria").FullName;
        Settings = new SettingsManager(Dir);
        Presets = new PresetManager(Path.Combine(Dir, IpcTransport.PresetsFolderName));
        Devices = new AudioDeviceManager(Path.Combine(Dir, IpcTransport.DeviceHiddenFileName));
        // The handler shares the harness's pipeline, devices, presets and settings, so a command's
        // effect can be checked through these properties.
        Handler = new CommandHandler(NullLogger<CommandHandler>.Instance, Pipeline, Devices, Presets, Settings);
    }

    /// <summary>A pipeline for a process that plays audio handed in by the test.</summary>
    public (ProcessPipeline Pipeline, FakeCapture Capture) StartPipeline(uint processId, string processName)
    {
        var pipeline = Pipeline.GetOrCreatePipeline(processId, processName);
        var capture = new FakeCapture();
        pipeline.Start(capture); // process loopback exists only on Windows
        return (pipeline, capture);
    }

    /// <summary>
    /// Takes audio from the test cable endpoint and plays it on the default endpoint, the test
    /// speakers.
    /// </summary>
    public void StartAudio() => Pipeline.Start(Devices.GetMMDevice(TestSupport.CableId), Devices.GetDefaultMMDevice());

    public IpcResponse Send(IpcCommand command, object? payload = null, uint target = 0)
    {
        var message = new IpcMessage { Command = command, TargetProcessId = target };
        if (payload != null) message.SetPayload(payload);
        return Handler.Handle(message);
    }

    public void Dispose()
    {
        Pipeline.Dispose();
        Devices.Dispose();
    }
}
