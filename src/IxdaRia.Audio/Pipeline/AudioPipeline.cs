using IxdaRia.Audio.Devices;
using IxdaRia.Audio.Devices.Native;
using IxdaRia.DSP.Analysis;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaRia.Audio.Pipeline;

/// <summary>
/// Routing engine that captures audio from multiple processes and mixes them
/// into a single output stream. Single global DSP chain — per-process DSP is handled upstream.
/// </summary>
public class AudioPipeline : IDisposable
{
    private WasapiOut?                 _player;
    private MMDevice?                  _outputDevice;
    private MMDevice?                  _globalCaptureDevice;
    private AudioSessionManager?       _sessionManager;
    private MixingSampleProvider?      _mixer;
    private FftAnalyzer?               _globalFftAnalyzer;
    private volatile bool              _isRunning = false;
    private int                        _restartPending;   // 1 while a delayed restart waits

    // Per-process pipelines, keyed by process ID
    private readonly ConcurrentDictionary<uint, ProcessPipeline> _pipelines = [];

    // Mixer inputs of the per-process pipelines, keyed by process ID
    private readonly ConcurrentDictionary<uint, ISampleProvider> _mixerInputs = [];

    // ── Public properties ────────────────────────────────────────────

    /// <summary>The currently active output device, or <see langword="null"/> when stopped.</summary>
    public MMDevice?  OutputDevice => _outputDevice;
    /// <summary>Whether the pipeline is actively capturing and mixing.</summary>
    public bool       IsRunning    => _isRunning;

    // ── Events ───────────────────────────────────────────────────────

    /// <summary>Fired when an error occurs during capture, device switching, or playback.</summary>
    public event EventHandler<string>? Error;
    /// <summary>Fired after the pipeline successfully starts.</summary>
    public event EventHandler? Started;
    /// <summary>Fired after the pipeline fully stops.</summary>
    public event EventHandler? Stopped;
    /// <summary>Fired when a new per-process pipeline is created.</summary>
    public event EventHandler<ProcessPipeline>? PipelineCreated;
    
    /// <summary>The final global FFT analyzer reading the mixed master output.</summary>
    public FftAnalyzer? GlobalFftAnalyzer => _globalFftAnalyzer;

    /// <summary>Peak level of the mixed master output (0.0–1.0).</summary>
    public float GlobalPeakLevel => _globalFftAnalyzer?.PeakLevel ?? 0f;
    
    /// <summary>RMS level of the mixed master output (0.0–1.0).</summary>
    public float GlobalRmsLevel => _globalFftAnalyzer?.RmsLevel ?? 0f;

    /// <summary>Audio sample rate in Hz. Set automatically when <see cref="Start"/> is called.</summary>
    public int SampleRate { get; private set; } = 48000;
    
    /// <summary>Number of audio channels. Set automatically when <see cref="Start"/> is called.</summary>
    public int Channels { get; private set; } = 2;
    
    /// <summary>WASAPI output buffer size in milliseconds.</summary>
    public int BufferSizeMs { get; set; } = 10;

    // ── Per-process pipeline management ─────────────────────────────

    /// <summary>Returns the pipeline for the given process ID, or <see langword="null"/> if not found.</summary>
    public ProcessPipeline? GetPipeline(uint processId) => _pipelines.TryGetValue(processId, out var p) ? p : null;

    /// <summary>Returns all active per-process pipelines.</summary>
    public IEnumerable<ProcessPipeline> GetAllPipelines() => _pipelines.Values;

    /// <summary>
    /// Gets an existing pipeline for the process, or creates and starts a new one.
    /// PipelineCreated is fired when a new pipeline has started.
    /// </summary>
    public ProcessPipeline GetOrCreatePipeline(uint processId, string processName)
    {
        // One creation at a time: GetOrAdd alone may run the factory twice for the same process.
        lock (_pipelines)
        {
            return _pipelines.GetOrAdd(processId, pid =>
            {
                var format   = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
                var pipeline = new ProcessPipeline(pid, processName, format);

                try
                {
                    var capture = new ProcessLoopbackCapture(pid, format);
                    pipeline.Start(capture);
                    if (_mixer != null)
                    {
                        var mixerInput = pipeline.CaptureBuffer.ToSampleProvider();
                        _mixerInputs[pid] = mixerInput;
                        _mixer.AddMixerInput(mixerInput);
                    }
                    pipeline.PipelineFailed += OnPipelineFailed;
                    PipelineCreated?.Invoke(this, pipeline);
                }
                catch (Exception ex)
                {
                    Error?.Invoke(this, $"SUBPIPELINE_FAIL|{processName}|{ex.Message}");
                }

                return pipeline;
            });
        }
    }

    /// <summary>
    /// Removes and disposes the pipeline for the given process ID.
    /// </summary>
    public void RemovePipeline(uint processId)
    {
        if (processId == 0) return;

        if (_pipelines.TryRemove(processId, out var pipeline))
        {
            pipeline.PipelineFailed -= OnPipelineFailed;
            if (_mixerInputs.TryRemove(processId, out var mixerInput))
                _mixer?.RemoveMixerInput(mixerInput);
            pipeline.Dispose();
        }
    }

    private void OnPipelineFailed(object? sender, string processName)
    {
        if (_isRunning)
        {
            Error?.Invoke(this, $"PIPELINE_FAILED|{processName}|Capture process exited. Attempting to restart...");
            _ = Task.Run(RestartOnFailure);
        }
    }

    // ── Core lifecycle ────────────────────────────────────────────────

    /// <summary>
    /// Initializes the mixing engine and WASAPI output stream.
    /// Per-process capture starts on session discovery.
    /// </summary>
    /// <param name="globalCaptureDevice">
    /// The render endpoint whose AudioSessionManager is watched for new sessions.
    /// </param>
    /// <param name="outputDevice">Physical device the mixed output is routed to.</param>
    public void Start(MMDevice? globalCaptureDevice = null, MMDevice? outputDevice = null)
    {
        if (_isRunning) Stop();

        try
        {
            _globalCaptureDevice = globalCaptureDevice;
            _outputDevice        = outputDevice;

            // Read format from the actual capture device
            if (globalCaptureDevice != null)
            {
                using var client = globalCaptureDevice.AudioClient;
                SampleRate = client.MixFormat.SampleRate;
                Channels   = client.MixFormat.Channels;
            }

            var mixFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);

            // Create the mixer — ReadFully=true outputs silence when no processes 
            // are active, keeping the WASAPI stream alive on the output device.
            _mixer = new MixingSampleProvider(mixFormat) { ReadFully = true };

            _globalFftAnalyzer = new FftAnalyzer(2048);
            var analyzerProvider = new AnalyzerSampleProvider(_mixer, _globalFftAnalyzer);

            // Attach session manager only — capture starts per session as they appear
            if (_globalCaptureDevice != null)
            {
                _sessionManager = _globalCaptureDevice.AudioSessionManager;
                _sessionManager.OnSessionCreated += OnSessionCreated;
                _sessionManager.RefreshSessions();

                // Process sessions that already exist when Start is called
                for (int i = 0; i < _sessionManager.Sessions.Count; i++)
                {
                    var session = _sessionManager.Sessions[i];
                    OnSessionCreated(session);
                }
            }

            // Open WASAPI output stream
            if (outputDevice != null)
            {
                _player = new WasapiOut(outputDevice, AudioClientShareMode.Shared, true, BufferSizeMs);
                _player.PlaybackStopped += OnPlaybackStopped;
                _player.Init(analyzerProvider);
                _player.Play();
            }

            _isRunning = true;
            Started?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Error?.Invoke(this, $"PIPELINE_INIT_FAIL|{ex.Message}");
            Stop();
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (_isRunning && e.Exception != null)
        {
            Error?.Invoke(this, $"OUTPUT_ERR|{e.Exception.Message}|Capture process exited. Attempting to restart...");
            _ = Task.Run(RestartAfterDelay);
        }
    }

    /// <summary>
    /// Called when the session manager reports a new session; the session is handled
    /// on the thread pool. Skips system sounds and our own process. Resolves the process
    /// name and delegates to GetOrCreatePipeline.
    /// </summary>
    private void OnSessionCreated(object sender, IAudioSessionControl newSession)
    {
        _ = Task.Run(() =>
        {
            try
            {
                var sessionControl = new AudioSessionControl(newSession);
                OnSessionCreated(sessionControl);
            }
            catch { }
        });
    }

    private void OnSessionCreated(AudioSessionControl session)
    {
        uint pid = session.GetProcessID;

        // Skip system sounds and our own process
        if (pid == 0 || pid == (uint)Process.GetCurrentProcess().Id) return;

        string name = $"PID_{pid}";
        try
        {
            name = Process.GetProcessById((int)pid).ProcessName;
            // Skip Windows shell/system process names
            if (name.Contains("SystemSounds", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("AudioSrv", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("svchost", StringComparison.OrdinalIgnoreCase))
                return;
        }
        catch { }

        GetOrCreatePipeline(pid, name);
    }

    /// <summary>
    /// Switches the WASAPI output device while the pipeline is running.
    /// The mixer and analyzer instances are preserved — only the output stream
    /// is recreated on the new device.
    /// </summary>
    public void SetOutputDevice(MMDevice outputDevice)
    {
        if (outputDevice == null) return;
        _outputDevice = outputDevice;

        if (_isRunning && _mixer != null && _globalFftAnalyzer != null)
        {
            try
            {
                _player?.Stop();
                if (_player != null) _player.PlaybackStopped -= OnPlaybackStopped;
                _player?.Dispose();

                var analyzerProvider = new AnalyzerSampleProvider(_mixer, _globalFftAnalyzer);

                _player = new WasapiOut(outputDevice, AudioClientShareMode.Shared, true, BufferSizeMs);
                _player.PlaybackStopped += OnPlaybackStopped;
                _player.Init(analyzerProvider);
                _player.Play();
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, $"DEVICE_SWITCH_FAIL|{ex.Message}");
            }
        }
    }

    /// <summary>Stops all per-process pipelines, the WASAPI output stream, and clears all pipelines.</summary>
    public void Stop()
    {
        _isRunning = false;

        if (_sessionManager != null)
        {
            _sessionManager.OnSessionCreated -= OnSessionCreated;
        }

        try
        {
            foreach (var pipeline in _pipelines.Values)
            {
                pipeline.Stop();
            }
            _player?.Stop();
        }
        catch { }

        foreach (var pipeline in _pipelines.Values)
        {
            pipeline.Dispose();
        }
        _pipelines.Clear();
        _mixerInputs.Clear();

        if (_player != null) _player.PlaybackStopped -= OnPlaybackStopped;
        _player?.Dispose();
        _player = null;
        
        _mixer = null;
        _globalFftAnalyzer = null;

        Stopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops and restarts the pipeline with the same device configuration.
    /// Useful for restoring audio after a device change or driver reset.
    /// </summary>
    public void Restart()
    {
        var captureDev = _globalCaptureDevice;
        var outDev     = _outputDevice;
        Stop();
        Start(captureDev, outDev);
    }

    private Task RestartOnFailure() => RestartAfterDelay();

    private async Task RestartAfterDelay()
    {
        if (Interlocked.Exchange(ref _restartPending, 1) == 1) return;
        await Task.Delay(500);
        Interlocked.Exchange(ref _restartPending, 0);
        if (_isRunning) Restart();
    }

    /// <summary>Calls <see cref="Stop"/> to release all resources.</summary>
    public void Dispose() => Stop();
}
