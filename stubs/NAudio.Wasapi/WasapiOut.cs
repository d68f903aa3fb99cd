// Stand-in for Windows Core Audio (NAudio.Wasapi): a renderer with no device behind it. After Play it
// pulls the latency's worth of audio from its provider at real-time pace until Stop, then raises PlaybackStopped.
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>
/// Never reads shareMode or useEventSync, unlike NAudio, which sets up its audio client with them.
/// </summary>
public class WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) : IWavePlayer
{
    private IWaveProvider? _source;
    private Thread? _renderThread;

    /// <summary>
    /// Only stored, unlike NAudio, which sets the device volume and rejects values outside 0 to 1.
    /// </summary>
    public float Volume { get; set; } = 1f;
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => _source!.WaveFormat;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        PlaybackState = PlaybackState.Playing;
        if (_renderThread != null) return;
        _renderThread = new Thread(Render) { IsBackground = true, Name = $"WasapiOut {device.FriendlyName}" };
        _renderThread.Start();
    }

    public void Pause()
    {
        if (PlaybackState == PlaybackState.Playing) PlaybackState = PlaybackState.Paused;
    }

    public void Stop()
    {
        PlaybackState = PlaybackState.Stopped;
        _renderThread?.Join();
        _renderThread = null;
    }

    public void Dispose() => Stop();

    private void Render()
    {
        var buffer = new byte[Math.Max(_source!.WaveFormat.BlockAlign, _source.WaveFormat.ConvertLatencyToByteSize(latency))];
        var clock = Stopwatch.StartNew();
        Exception? error = null;
        try
        {
            for (long period = 1; PlaybackState != PlaybackState.Stopped; period++)
            {
                if (PlaybackState == PlaybackState.Playing && _source.Read(buffer, 0, buffer.Length) == 0)
                    break;
                var wait = TimeSpan.FromMilliseconds(period * latency) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        PlaybackState = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}
