using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using IxdaRia.Audio.Pipeline;
using NAudio.Wave;

namespace IxdaRia.Tests;

internal static class TestSupport
{
    public const string SpeakersId = "speakers";
    public const string CableId = "cable";
    public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(DspTests.SampleRate, 2);

    /// <summary>
    /// Endpoints of the Core Audio stand-in for every test: the default speakers and a virtual cable,
    /// with this test process playing on both; the service's application data in a temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestEndpoints()
    {
        // Runs once as the test assembly loads, before any test, so every device manager sees
        // these endpoints.
        var dir = Directory.CreateTempSubdirectory("ixdaria-env").FullName;
        // This process is listed on both endpoints, so tests can treat the test runner as a
        // program that is playing audio.
        var processes = new[] { Process.GetCurrentProcess().ProcessName };
        var endpoints = new object[]
        {
            new { Id = SpeakersId, Name = "Speakers (Test Audio)", State = "Active", IsDefault = true, Processes = processes },
            new { Id = CableId, Name = "CABLE Input (VB-Audio Virtual Cable)", State = "Active", IsDefault = false, Processes = processes }
        };
        File.WriteAllText(Path.Combine(dir, "endpoints.json"), JsonSerializer.Serialize(endpoints));
        // Environment variables are process-wide, so they apply to every test class alike.
        Environment.SetEnvironmentVariable("IXDARIA_ENDPOINTS", Path.Combine(dir, "endpoints.json"));
        // XDG_CONFIG_HOME moves per-user configuration into the temporary folder on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>Reads what a pipeline's capture buffer holds.</summary>
    public static float[] ReadOutput(ProcessPipeline pipeline, int samples)
    {
        // Samples are 32-bit IEEE floats, four bytes each.
        var bytes = new byte[samples * sizeof(float)];
        pipeline.CaptureBuffer.Read(bytes, 0, bytes.Length);
        return MemoryMarshal.Cast<byte, float>(bytes).ToArray();
    }
}

/// <summary>A capture whose audio and failures the test hands in.</summary>
internal sealed class FakeCapture : IWaveIn
{
    /// <summary>
    /// Matches the pipelines' format, so the bytes that are fed need no conversion.
    /// </summary>
    public WaveFormat WaveFormat { get; set; } = TestSupport.Format;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void Feed(float[] samples)
    {
        // Reinterprets the float samples as their bytes, with no format conversion.
        var bytes = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
        DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
    }

    public void Fail(Exception error) => RecordingStopped?.Invoke(this, new StoppedEventArgs(error));

    public void StartRecording() { }
    /// <summary>
    /// Raises RecordingStopped with no exception, which is the clean-stop case.
    /// </summary>
    public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());
    public void Dispose() { }
}
