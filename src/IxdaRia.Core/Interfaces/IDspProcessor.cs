namespace IxdaRia.Core.Interfaces;

/// <summary>
/// One audio effect in a DSP chain. Processors run in ascending <see cref="Order"/>.
/// </summary>
public interface IDspProcessor
{
    string Name { get; }
    bool IsEnabled { get; set; }
    int Order { get; }

    /// <summary>Processes interleaved float samples in place.</summary>
    void Process(Span<float> buffer, int channels, int sampleRate);

    /// <summary>Clears the processor's internal state (filter history, envelopes).</summary>
    void Reset();
}
