using IxdaRia.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace IxdaRia.DSP.Effects;

/// <summary>
/// Master volume / gain control with smooth fading to avoid clicks.
/// Implements the IDspProcessor interface near the end of the chain.
/// </summary>
public class GainController : IDspProcessor
{
    private bool _isEnabled = true;
    private float _currentGain = 1.0f;
    private float _targetGain = 1.0f;

    // Smoothing factor, higher = faster fade, avoids zipper noise on volume changes
    private const float SmoothingAlpha = 0.001f;

    public string Name => nameof(GainController);

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    public int Order => 90; // Near the end of the chain

    public float GainDb
    {
        get => Utils.FastMath.LinearToDb(_targetGain);
        set => _targetGain = Utils.FastMath.DbToLinear(value);
    }

    public float GainPercent
    {
        get => _targetGain * 100f;
        // 100 percent is unity gain, and the value is stored linearly.
        set => _targetGain = value / 100f;
    }

    /// <summary>
    /// Optional, soft clipping to prevent digital clipping at high gain.
    /// </summary>
    public bool SoftClipEnabled { get; set; } = true;

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled) return;
        
        // Soft clipping forces the per-sample loop even at a steady gain. The SIMD path is used
        // only when clipping is off and the fade has settled.
        bool perSample = SoftClipEnabled || MathF.Abs(_currentGain - _targetGain) > 1e-5f;

        if (perSample)
        {
            // Per-sample smoothing
            for (int i = 0; i < buffer.Length; i++)
            {
                // Each sample closes 0.1% of the gap, so reaching 90% of a change takes about 2300
                // samples, roughly 48 ms at 48 kHz.
                _currentGain += SmoothingAlpha * (_targetGain - _currentGain);
                float sample = buffer[i] * _currentGain;

                // Soft clip at +-0.95: above it, the curve bends smoothly toward +-1
                if (SoftClipEnabled)
                {
                    // Output magnitude stays below 1. For example, 1.0 maps to 0.95 + 0.05 ×
                    // tanh(1) ≈ 0.988.
                    if (sample > 0.95f || sample < -0.95f)
                        sample = MathF.CopySign(0.95f + 0.05f * MathF.Tanh((MathF.Abs(sample) - 0.95f) / 0.05f), sample);
                }

                buffer[i] = sample;
            }

            // Snapping to the target here lets the next block take the vector path.
            if (MathF.Abs(_currentGain - _targetGain) <= 1e-5f)
                _currentGain = _targetGain;
        }
        else
        {
            // Fast path: constant gain, use Vector<T> multiply
            int simdSize = Vector<float>.Count;
            int i = 0;
            var gainVector = new Vector<float>(_currentGain);

            // Full vector-width chunks are handled here, and the loop below handles the leftover
            // tail.
            for (; i <= buffer.Length - simdSize; i += simdSize)
            {
                var v = new Vector<float>(buffer.Slice(i, simdSize));
                Vector.Multiply(v, gainVector).CopyTo(buffer.Slice(i, simdSize));
            }

            for (; i < buffer.Length; i++)
                buffer[i] *= _currentGain;
        }
    }

    public void Reset()
    {
        // This jumps straight to the target gain and skips the fade.
        _currentGain = _targetGain;
    }
}
