/*
 * Automatic level control: for each interleaved frame it takes the loudest channel, follows it
 * with a peak envelope that rises fast and falls slowly, works out the gain that would bring that
 * envelope to TargetDb, clamps it to a range set by Intensity, then glides the applied gain toward
 * it. The envelope and current gain carry across calls, so consecutive buffers continue one gain
 * curve until Reset.
 */
namespace IxdaRia.DSP.Effects;

using IxdaRia.Core.Interfaces;
using System;
using IxdaRia.DSP.Utils;

public class SmartVolume : IDspProcessor
{
    private bool _isEnabled;
    private float _intensity = 5.0f; // 1-10
    private float _targetDb = -18.0f; // Target level relative to full scale (normalized floats, -1.0 to 1.0)
    
    private float _currentGain = 1.0f;
    private float _envelope = 0f;

    public string Name => Loc.Get("Effect_SmartVolume");
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }
    public int Order => 55;
    
    // Intensity 1-10
    public float Intensity { get => _intensity; set => _intensity = value; }
    public float TargetDb { get => _targetDb; set => _targetDb = value; }

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled || Intensity <= 0) return;

        float intensityFactor = Intensity / 10.0f;
        float targetAmplitude = FastMath.DbToLinear(TargetDb);

        // Attack: 10ms
        const float attackTimeMs = 10.0f;
        // Decay: 500ms (Slow release to avoid pumping)
        const float decayTimeMs = 500.0f;

        // One-pole coefficients: at 48000 Hz the attack is exp(-1/480) ≈ 0.9979 and the decay
        // exp(-1/24000) ≈ 0.99996, so rises are followed about fifty times faster than falls.
        float aCoef = (float)Math.Exp(-1.0 / (sampleRate * (attackTimeMs / 1000.0)));
        float dCoef = (float)Math.Exp(-1.0 / (sampleRate * (decayTimeMs / 1000.0)));

        // Dynamic Range Limits
        float maxGain = 1.0f + (intensityFactor * 3.0f);
        // At Intensity 5, maxGain is 2.5 and minGain 0.4; at Intensity 10 the range widens to 4
        // and 0.25.
        float minGain = 1.0f / maxGain;
        
        // Smoothing for gain changes (Zippering prevention) - 0.1%
        const float smoothingFactor = 0.001f; 

        for (int i = 0; i < buffer.Length; i += channels)
        {
            // 1. Find Peak Level
            float currentPeak = 0;
            for (int c = 0; c < channels; c++)
            {
                float absVal = Math.Abs(buffer[i + c]);
                if (absVal > currentPeak) currentPeak = absVal;
            }

            // 2. Update Peak Envelope
            if (currentPeak > _envelope)
                _envelope = aCoef * _envelope + (1 - aCoef) * currentPeak;
            else
                _envelope = dCoef * _envelope + (1 - dCoef) * currentPeak;

            // 3. Calculate Desired Gain
            float desiredGain = 1.0f;
            
            // Near silence leaves desiredGain at 1, so quiet noise is not pushed up to maxGain.
            if (_envelope > 0.000001f) // Avoid division by zero
            {
                desiredGain = targetAmplitude / _envelope;
                // Bounds limiting
                desiredGain = Math.Clamp(desiredGain, minGain, maxGain);
            }

            // 4. Smooth the gain
            _currentGain += smoothingFactor * (desiredGain - _currentGain);

            // 5. Apply Gain
            for (int c = 0; c < channels; c++)
            {
                // One gain per frame is applied to every channel, so the balance between channels
                // is kept.
                buffer[i + c] *= _currentGain;
            }
        }
    }

    /// <summary>
    /// Clears the envelope and returns to unity gain so the next buffer starts without earlier
    /// history.
    /// </summary>
    public void Reset()
    {
        _envelope = 0f;
        _currentGain = 1.0f;
    }
}
