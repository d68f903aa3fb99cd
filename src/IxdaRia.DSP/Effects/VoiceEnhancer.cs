/*
 * Brightens the signal with two peaking filters in series per channel, centred at 2500 and 4000,
 * and blends the filtered result with the dry input. Intensity sets both the filter gains and the
 * wet/dry mix. Filters are kept per channel so each keeps its own state across calls, and
 * EnsureFilters rebuilds or retunes them as needed before each buffer is processed.
 */
namespace IxdaRia.DSP.Effects;

using System;
using IxdaRia.Core.Interfaces;
using IxdaRia.DSP.Filters;

using IxdaRia.DSP.Utils;

public class VoiceEnhancer : IDspProcessor
{
    private bool _isEnabled;
    private float _intensity = 5.0f; // 0-10
    
    // Filters per channel
    private BiQuadFilter[]? _presenceFilters;
    private BiQuadFilter[]? _airFilters;
    private int _channels;
    private int _sampleRate;
    
    public string Name => Loc.Get("Effect_VoiceEnhancer");
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }
    public int Order => 30;
    
    public float Intensity { get => _intensity; set => _intensity = value; }

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled || Intensity <= 0) return;
        
        EnsureFilters(channels, sampleRate);

        // Intensity 5 gives wetMix 0.5, an output halfway between dry and filtered.
        float wetMix = Intensity / 10.0f;
        
        // Output = Lerp(Input, FilteredOutput, Intensity)
        
        for (int i = 0; i < buffer.Length; i++)
        {
            // Samples are interleaved, so i % channels picks the filter pair belonging to this
            // sample's channel.
            int chIndex = i % channels;
            float dryVal = buffer[i];
            
            float wet = _presenceFilters![chIndex].Transform(dryVal);
            wet = _airFilters![chIndex].Transform(wet);
            
            // Blend with DRY signal
            buffer[i] = buffer[i] + ((wet - buffer[i]) * wetMix);
        }
    }

    private void EnsureFilters(int channels, int sampleRate)
    {
        // Same layout and rate: the filters and their state are kept, and only the coefficients
        // are updated when Intensity has moved by more than 0.01 since they were last set.
        if (_presenceFilters != null && _channels == channels && _sampleRate == sampleRate)
        {
             // Re-calculate coefficients only if Intensity changed.
             if (MathF.Abs(_lastIntensity - Intensity) > 0.01f)
             {
                 _lastIntensity = Intensity;
                 for (int i = 0; i < channels; i++)
                 {
                    _presenceFilters[i].SetPeakingEQ(sampleRate, 2500f, 1.0f, Intensity * 0.8f, true);
                    _airFilters![i].SetPeakingEQ(sampleRate, 4000f, 1.5f, Intensity * 0.5f, true);
                 }
             }
            return;
        }

        // First use, a new channel count or sample rate, or a call after Reset builds new filters,
        // discarding any previous state.
        _channels = channels;
        _sampleRate = sampleRate;
        _lastIntensity = Intensity;
        
        _presenceFilters = new BiQuadFilter[channels];
        _airFilters = new BiQuadFilter[channels];

        for(int i=0; i<channels; i++)
        {
            // Gains scale with Intensity: at 5 the presence stage gets 4 and the air stage 2.5.
            _presenceFilters[i] = BiQuadFilter.PeakingEQ(sampleRate, 2500, 1.0f, Intensity * 0.8f);
            _airFilters[i] = BiQuadFilter.PeakingEQ(sampleRate, 4000, 1.5f, Intensity * 0.5f);
        }
    }
    
    /// <summary>
    /// Any real Intensity differs from this initial value, but it is overwritten whenever filters
    /// are built, so the first retune check compares against the Intensity used for that build.
    /// </summary>
    private float _lastIntensity = -1.0f;

    public void Reset()
    {
        // Nulling the filters makes the next Process rebuild them from scratch.
        _presenceFilters = null;
        _airFilters = null;
    }
}
