using System;
using NAudio.Wave;
using IxdaRia.DSP.Analysis;

namespace IxdaRia.Audio.Pipeline;

/// <summary>
/// Wraps an NAudio MixingSampleProvider to evaluate the final pre-output FFT features.
/// </summary>
public class AnalyzerSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly FftAnalyzer      _analyzer;

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalyzerSampleProvider"/> class.
    /// </summary>
    /// <param name="source">The combined mixing provider.</param>
    /// <param name="analyzer">The global analyzer.</param>
    public AnalyzerSampleProvider(ISampleProvider source, FftAnalyzer analyzer)
    {
        _source   = source;
        _analyzer = analyzer;
    }

    /// <summary>Gets the audio wave formatting properties.</summary>
    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>
    /// Reads samples from the upstream source and passes them to the global analyzer.
    /// </summary>
    /// <returns>The number of successfully read samples.</returns>
    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // A zero read is skipped rather than handed to the analyzer as an empty span.
        if (read > 0)
        {
            // Covers only the samples actually read, so stale buffer data past a short read never
            // reaches the analyzer.
            var span = new ReadOnlySpan<float>(buffer, offset, read);
            // Samples are interleaved, so the channel count is passed along with them.
            _analyzer.AddSamples(span, WaveFormat.Channels);
        }
        // The buffer passes through unmodified.
        return read;
    }
}
