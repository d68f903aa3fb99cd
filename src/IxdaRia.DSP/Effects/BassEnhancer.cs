/*
 * Boosts the low end of interleaved audio by mixing each sample with a low-shelf-boosted copy and
 * a tanh-saturated copy of its low-passed bass, all weighted by Intensity/10. Filters are kept per
 * channel and built lazily by EnsureFilters, which runs at the start of every Process call. A
 * change of channel count or sample rate rebuilds them. Parameter changes otherwise retune the
 * existing filters with smoothed coefficients. Reset drops the filters, so the next Process
 * rebuilds them with cleared state.
 */
using IxdaRia.Core.Interfaces;
using IxdaRia.DSP.Filters;
using System;

namespace IxdaRia.DSP.Effects;

/// <summary>
/// Bass enhancement DSP effect using harmonic excitation + low-shelf filtering.
/// Adds harmonic content to low-frequency material so that small speakers
/// perceive deeper bass — the same principle used in car audio systems.
/// </summary>
public class BassEnhancer : IDspProcessor
{
    /// <summary>
    /// The blend in Process treats 10 as full strength. A value of 0 or below makes Process return
    /// without touching the buffer.
    /// </summary>
    private float _intensity = 5f;
    private float _frequency = 120f;

    public string Name => nameof(BassEnhancer);
    public bool IsEnabled { get; set; } = false;
    public int Order => 20; // After EQ, before final output

    public float Intensity { get => _intensity; set => _intensity = value; }
    public float Frequency { get => _frequency; set => _frequency = value; }

    private BiQuadFilter[]? _lowPassFilters;
    private BiQuadFilter[]? _lowShelfFilters;
    private int _channels;
    private int _sampleRate;

    /// <summary>
    /// These hold the parameter values the current coefficients were computed from. They are
    /// compared with a 0.01 tolerance to decide whether to retune.
    /// </summary>
    private float _cachedIntensity = -1f;
    private float _cachedFrequency = -1f;

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled || Intensity <= 0f) return;

        EnsureFilters(channels, sampleRate);

        // For example, Intensity 5 gives 0.5. The saturation drive is then 2.5 and the harmonics
        // scale is 0.15. The mix becomes 0.75 × dry plus 0.25 × shelf.
        float intensityNorm = Intensity / 10f;

        for (int i = 0; i < buffer.Length; i++)
        {
            // Samples are interleaved, so the channel repeats every `channels` samples. Each
            // channel keeps its own filter state.
            int ch = i % channels;

            // Extract bass content
            float bass = _lowPassFilters![ch].Transform(buffer[i]);

            // Harmonic excitation: soft saturation generates upper harmonics from bass
            float harmonics = MathF.Tanh(bass * (1f + intensityNorm * 3f)) * intensityNorm * 0.3f;

            // Low-shelf boost
            float shelf = _lowShelfFilters![ch].Transform(buffer[i]);

            // Mix: original + shelf boost + harmonics
            buffer[i] = buffer[i] * (1f - intensityNorm * 0.5f)
                      + shelf * (intensityNorm * 0.5f)
                      + harmonics;
        }
    }

    private void EnsureFilters(int channels, int sampleRate)
    {
        // Filters are reused only when they exist and the buffer layout is unchanged. Otherwise
        // everything is rebuilt below.
        if (_lowPassFilters != null && _channels == channels && _sampleRate == sampleRate)
        {
            if (MathF.Abs(_cachedIntensity - Intensity) > 0.01f ||
                MathF.Abs(_cachedFrequency - Frequency) > 0.01f)
            {
                _cachedIntensity = Intensity;
                _cachedFrequency = Frequency;
                for (int c = 0; c < channels; c++)
                {
                    // Passing true makes the filters glide toward the new coefficients over the
                    // following samples rather than jumping.
                    _lowPassFilters[c].SetLowPass(sampleRate, Frequency, 0.707f, true);
                    _lowShelfFilters![c].SetLowShelf(sampleRate, Frequency, 0.707f, Intensity * 1.2f, true);
                }
            }
            return;
        }

        _channels = channels;
        _sampleRate = sampleRate;
        _cachedIntensity = Intensity;
        _cachedFrequency = Frequency;

        _lowPassFilters = new BiQuadFilter[channels];
        _lowShelfFilters = new BiQuadFilter[channels];
        for (int c = 0; c < channels; c++)
        {
            _lowPassFilters[c] = BiQuadFilter.LowPass(sampleRate, Frequency, 0.707f);
            // The shelf gain in dB is Intensity × 1.2, so Intensity 5 gives a 6 dB shelf.
            _lowShelfFilters[c] = BiQuadFilter.LowShelf(sampleRate, Frequency, 0.707f, Intensity * 1.2f);
        }
    }

    public void Reset()
    {
        // This forces EnsureFilters to allocate fresh filters on the next Process call.
        _lowPassFilters = null;
        _lowShelfFilters = null;
    }
}
