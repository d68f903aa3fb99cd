using IxdaRia.Core.Interfaces;
using IxdaRia.DSP.Utils;
using System;

namespace IxdaRia.DSP.Effects;

/// <summary>
/// Peak limiter that prevents the audio signal from exceeding a ceiling level.
/// Uses fast attack and controlled release to catch transients without
/// audible pumping or compression artefacts.
/// </summary>
public class Limiter : IDspProcessor
{
    private float _ceilingDb = -0.3f;
    private float _releaseMs = 50f;

    public string Name => nameof(Limiter);
    public bool IsEnabled { get; set; } = true;
    public int Order => 95; // Near the end, just before output

    /// <summary>Maximum output level in dB (default -0.3dB, just below 0dBFS).</summary>
    public float CeilingDb { get => _ceilingDb; set => _ceilingDb = value; }

    /// <summary>Release time in ms (how fast the limiter lets go after a peak).</summary>
    public float ReleaseMs { get => _releaseMs; set => _releaseMs = value; }

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled) return;

        // Convert the dB ceiling to linear amplitude; the default -0.3 dB gives about 0.966.
        float ceiling = MathF.Pow(10f, CeilingDb / 20f);
        // The one-pole release step is applied once per frame, not per sample; 50 ms at 48 kHz
        // gives exp(-1/2400) ≈ 0.99958.
        float releaseCoeff = MathF.Exp(-1f / (ReleaseMs * 0.001f * sampleRate));

        for (int i = 0; i < buffer.Length; i += channels)
        {
            // Find peak across channels in this frame
            float framePeak = 0f;
            // The bound check lets a trailing partial frame be processed with the channels it has.
            for (int ch = 0; ch < channels && i + ch < buffer.Length; ch++)
            {
                float abs = MathF.Abs(buffer[i + ch]);
                if (abs > framePeak) framePeak = abs;
            }

            // Target gain to bring peak down to ceiling
            float targetGain = framePeak > ceiling ? ceiling / framePeak : 1f;

            // Attack: instantly catch peaks. Release: smooth recovery
            if (targetGain < _gainReduction)
                _gainReduction = targetGain;
            else
                _gainReduction = releaseCoeff * _gainReduction + (1f - releaseCoeff) * targetGain;

            // Apply to all channels in frame
            for (int ch = 0; ch < channels && i + ch < buffer.Length; ch++)
                buffer[i + ch] *= _gainReduction;
        }
    }

    /// <summary>
    /// Gain state persists across calls, so gain stays continuous between blocks; Reset returns it
    /// to unity.
    /// </summary>
    private float _gainReduction = 1f;

    public void Reset()
    {
        _gainReduction = 1f;
    }
}
