/*
 * Adds a spatial effect to the first two channels of each frame by mixing short-delayed copies
 * back in: each output gets the opposite channel's delayed sample scaled by sideBoost and its own
 * delayed sample scaled by midReduce. EnsureBuffer sizes the two delay lines for the sample rate,
 * and they persist across calls so the delay runs continuously between buffers.
 */
namespace IxdaRia.DSP.Effects;

using System;
using IxdaRia.Core.Interfaces;

using IxdaRia.DSP.Utils;

public class VirtualSurround : IDspProcessor
{
    private bool _isEnabled;
    private float _intensity = 5.0f; 
    
    // Delay lines for OOPS (Out of Phase Stereo), 0.3ms delay
    private float[]? _delayBufferL;
    private float[]? _delayBufferR;
    private int _delayIndex;
    private int _delaySize;
    private int _currentSr;

    public string Name => Loc.Get("Effect_VirtualSurround"); 
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }
    public int Order => 45;
    
    public float Intensity { get => _intensity; set => _intensity = value; }

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled || channels < 2 || Intensity <= 0) return;
        EnsureBuffer(sampleRate);

        // Convert 0-10 intensity to 0-1 scalar
        float factor = Intensity / 10.0f;
        
        // Cross-channel (side) amount: 0.0 -> 0.3
        // Same-channel amount: 0.0 -> 0.2
        
        float sideBoost = factor * 0.3f;
        // At Intensity 5, sideBoost is 0.15 and midReduce 0.1, both added to the dry input.
        float midReduce = factor * 0.2f;

        for (int i = 0; i < buffer.Length - 1; i += channels)
        {
            float inL = buffer[i];
            float inR = buffer[i + 1];

            // Read delayed samples (one delay index, two buffers)
            float delayedL = _delayBufferL![_delayIndex];
            float delayedR = _delayBufferR![_delayIndex];
            
            _delayBufferL[_delayIndex] = inL;
            _delayBufferR[_delayIndex] = inR;
            
            buffer[i] = inL + (delayedR * sideBoost) + (delayedL * midReduce);
            buffer[i + 1] = inR + (delayedL * sideBoost) + (delayedR * midReduce);

            // Both lines share this index, keeping the left and right delays aligned.
            _delayIndex = (_delayIndex + 1) % _delaySize;
        }
    }

    private void EnsureBuffer(int sampleRate)
    {
        // Buffers are rebuilt only on first use, after Reset, or when the sample rate changes.
        if (_delayBufferL != null && _currentSr == sampleRate) return;
        
        _currentSr = sampleRate;
        // 0.3ms delay
        _delaySize = Math.Max(1, (int)(sampleRate * 0.0003f));
        
        // Separate buffers for L and R
        _delayBufferL = new float[_delaySize]; 
        _delayBufferR = new float[_delaySize]; 
        _delayIndex = 0;
    }
    
    /// <summary>
    /// Dropping the buffers makes the next Process allocate fresh, silent delay lines.
    /// </summary>
    public void Reset()
    {
        _delayBufferL = null;
        _delayBufferR = null;
        _delayIndex = 0;
    }
}
