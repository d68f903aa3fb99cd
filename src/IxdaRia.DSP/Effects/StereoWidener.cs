/*
 * Adjusts stereo width through mid/side: the first two channels of each frame are split into their
 * average and half-difference, the difference is scaled by Width / 5, and the pair is rebuilt;
 * further channels pass unchanged.
 */
namespace IxdaRia.DSP.Effects;

using System;
using IxdaRia.Core.Interfaces;

using IxdaRia.DSP.Utils;

public class StereoWidener : IDspProcessor
{
    private bool _isEnabled;
    private float _width = 5.0f; // 0 to 10

    public string Name => Loc.Get("Effect_StereoWidener");
    public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }
    public int Order => 40;

    public float Width { get => _width; set => _width = value; }

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled || channels < 2) return;

        // Mid/Side processing
        // Mid = (L + R) * 0.5
        // Side = (L - R) * 0.5
        // Width: 0 (Mono) -> 2x side
        
        float r = Width / 5.0f; // 0 -> 0, 5 -> 1, 10 -> 2

        // Stopping at Length - 1 keeps buffer[i + 1] in range.
        for (int i = 0; i < buffer.Length - 1; i += channels)
        {
            float L = buffer[i];
            float R = buffer[i + 1];

            float mid = (L + R) * 0.5f;
            float side_val = (L - R) * 0.5f;
            
            // With r = 1 (Width 5), mid + side equals L exactly, so the signal is unchanged; r = 0
            // makes both outputs the mid, i.e. mono.
            side_val *= r;

            buffer[i] = mid + side_val;
            buffer[i + 1] = mid - side_val;
        }
    }

    public void Reset() { }
}
