/*
 * Runs a list of IDspProcessor stages over each audio block in ascending Order. Add and Remove
 * change a private list under a lock and then publish a fresh array copy to a volatile field.
 * Process and the other readers take that array reference once and iterate it without locking. A
 * concurrent Add or Remove therefore reaches the audio thread from the next block onward.
 */
using IxdaRia.Core.Interfaces;
using System.Diagnostics;

namespace IxdaRia.DSP.Pipeline;

public class DspChain
{
    private readonly List<IDspProcessor> _processors = new();
    private readonly object _lock = new();
    /// <summary>
    /// Each mutation replaces this array rather than modifying it, so an array a reader already
    /// holds never changes underneath it.
    /// </summary>
    private volatile IDspProcessor[] _snapshot = Array.Empty<IDspProcessor>();
    private double _lastProcessingTimeUs;

    /// <summary>
    /// Time taken to process the last block in microseconds.
    /// Max allowed is ~5333us for 256 samples @ 48kHz.
    /// </summary>
    public double LastProcessingTimeUs
    {
        get => _lastProcessingTimeUs;
        private set => _lastProcessingTimeUs = value;
    }

    public IReadOnlyList<IDspProcessor> Processors => _snapshot;

    /// <summary>
    /// Adds a processor to the chain in the correct order (by Order property).
    /// </summary>
    public void Add(IDspProcessor processor)
    {
        lock (_lock)
        {
            _processors.Add(processor);
            // List<T>.Sort is unstable, so processors with equal Order values have no guaranteed
            // relative position.
            _processors.Sort((a, b) => a.Order.CompareTo(b.Order));
            RebuildSnapshot();
        }
    }

    public bool Remove(string name)
    {
        lock (_lock)
        {
            // Only the first processor with a matching name is removed.
            var index = _processors.FindIndex(p => p.Name == name);
            if (index < 0) return false;

            _processors.RemoveAt(index);
            RebuildSnapshot();
            return true;
        }
    }

    public IDspProcessor? Get(string name)
    {
        var snapshot = _snapshot;
        return snapshot.FirstOrDefault(p => p.Name == name);
    }

    public T? Get<T>() where T : IDspProcessor
    {
        var snapshot = _snapshot;

        return snapshot.OfType<T>().FirstOrDefault();
    }

    /// <summary>
    /// Processes an audio buffer through all enabled processors in order.
    /// </summary>
    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        // The field is read once, so the whole block runs against one consistent list even if it
        // is replaced meanwhile.
        var procs = _snapshot;
        if (procs.Length == 0) return;

        var stopwatch = Stopwatch.StartNew();

        foreach (var processor in procs)
        {
            if (processor.IsEnabled)
                processor.Process(buffer, channels, sampleRate);
        }

        stopwatch.Stop();
        // The timing covers only the processor calls, not the snapshot read.
        LastProcessingTimeUs = stopwatch.Elapsed.TotalMicroseconds;
    }

    public void ResetAll()
    {
        foreach (var processor in _snapshot)
            processor.Reset();
    }

    public void SetEnabled(string name, bool enabled)
    {
        foreach (var proc in _snapshot)
        {
            // Only the first processor with this name is changed.
            if (proc.Name == name)
            {
                proc.IsEnabled = enabled;
                return;
            }
        }
    }

    private void RebuildSnapshot()
    {
        _snapshot = _processors.ToArray();
    }
}
