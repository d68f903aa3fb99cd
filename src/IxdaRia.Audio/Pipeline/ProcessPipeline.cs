using IxdaRia.Core.Constants;
using IxdaRia.Core.Models;
using IxdaRia.DSP.Analysis;
using IxdaRia.DSP.Effects;
using IxdaRia.DSP.Filters;
using IxdaRia.DSP.Pipeline;
using IxdaRia.DSP.Utils;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace IxdaRia.Audio.Pipeline;

/// <summary>
/// The audio of one process: its capture runs through its own DSP chain and analyzer
/// into <see cref="CaptureBuffer"/>, which the mixer of <see cref="AudioPipeline"/> reads.
/// </summary>
public class ProcessPipeline : IDisposable
{
    private readonly object _parameterLock = new();
    private readonly WaveFormat _format;
    private IWaveIn? _capture;

    public uint ProcessId { get; }
    public string ProcessName { get; }
    public DspChain DspChain { get; } = new();
    public FftAnalyzer FftAnalyzer { get; } = new();
    public AudioLevelData CurrentLevels { get; private set; }

    /// <summary>Processed audio; reads past its end return silence, so the mixer keeps it as an input.</summary>
    public BufferedWaveProvider CaptureBuffer { get; }

    public bool IsBypassed { get; set; }
    public bool IsMuted { get; set; }

    /// <summary>Raised with the process name when the capture stops with an error.</summary>
    public event EventHandler<string>? PipelineFailed;

    public ProcessPipeline(uint processId, string processName, WaveFormat format)
    {
        ProcessId = processId;
        ProcessName = processName;
        _format = format;
        CurrentLevels = new AudioLevelData { ProcessId = processId, SampleRate = format.SampleRate };
        CaptureBuffer = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };

        DspChain.Add(new CascadingEqualizer(format.SampleRate, format.Channels, FrequencyBands.CreateTenBandFlat()));
        DspChain.Add(new BassEnhancer());
        DspChain.Add(new VoiceEnhancer());
        DspChain.Add(new StereoWidener());
        DspChain.Add(new VirtualSurround());
        DspChain.Add(new DynamicRangeCompressor());
        DspChain.Add(new SmartVolume());
        DspChain.Add(new GainController());
        DspChain.Add(new Limiter());
    }

    public void Start(IWaveIn capture)
    {
        _capture = capture;
        capture.DataAvailable += OnDataAvailable;
        capture.RecordingStopped += OnRecordingStopped;
        capture.StartRecording();
    }

    /// <summary>Applies a parameter change between two buffers, never while one is being processed.</summary>
    public void SwapParametersCleanly(Action apply)
    {
        lock (_parameterLock) apply();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        var samples = MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded));
        lock (_parameterLock)
        {
            if (!IsBypassed)
                DspChain.Process(samples, _format.Channels, _format.SampleRate);
        }
        if (IsMuted)
            samples.Clear();

        FftAnalyzer.AddSamples(samples, _format.Channels);
        CurrentLevels = MeasureLevels(samples);
        CaptureBuffer.AddSamples(e.Buffer, 0, samples.Length * sizeof(float));
    }

    private AudioLevelData MeasureLevels(ReadOnlySpan<float> samples)
    {
        int channels = _format.Channels;
        float peakLeft = 0, peakRight = 0, sumLeft = 0, sumRight = 0;
        for (int i = 0; i + channels <= samples.Length; i += channels)
        {
            float left = samples[i], right = samples[i + Math.Min(1, channels - 1)];
            peakLeft = MathF.Max(peakLeft, MathF.Abs(left));
            peakRight = MathF.Max(peakRight, MathF.Abs(right));
            sumLeft += left * left;
            sumRight += right * right;
        }

        int frames = Math.Max(1, samples.Length / channels);
        float rmsLeft = MathF.Sqrt(sumLeft / frames), rmsRight = MathF.Sqrt(sumRight / frames);
        float peak = MathF.Max(peakLeft, peakRight);
        return new AudioLevelData
        {
            ProcessId = ProcessId,
            SampleRate = _format.SampleRate,
            PeakLeft = peakLeft,
            PeakRight = peakRight,
            RmsLeft = rmsLeft,
            RmsRight = rmsRight,
            PeakDb = FastMath.LinearToDb(peak),
            RmsDb = FastMath.LinearToDb(MathF.Max(rmsLeft, rmsRight)),
            IsActive = peak > 0,
            ClippingDetected = peak >= 1f
        };
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
            PipelineFailed?.Invoke(this, ProcessName);
    }

    public void Stop() => _capture?.StopRecording();

    public void Dispose()
    {
        if (_capture == null) return;
        _capture.DataAvailable -= OnDataAvailable;
        _capture.RecordingStopped -= OnRecordingStopped;
        _capture.Dispose();
        _capture = null;
    }
}
