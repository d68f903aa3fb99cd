using IxdaRia.Core.Constants;
using IxdaRia.DSP.Filters;

namespace IxdaRia.Tests;

public class DspTests
{
    internal const int SampleRate = 48000;

    /// <summary>Interleaved stereo sine, the same on both channels.</summary>
    internal static float[] Sine(float frequency, float amplitude = 0.25f, int frames = 9600)
    {
        var buffer = new float[frames * 2];
        for (int i = 0; i < frames; i++)
            buffer[2 * i] = buffer[2 * i + 1] = amplitude * MathF.Sin(2 * MathF.PI * frequency * i / SampleRate);
        return buffer;
    }

    /// <summary>RMS over the second half of the buffer, after filters have settled.</summary>
    internal static float Rms(float[] buffer) =>
        MathF.Sqrt(buffer.Skip(buffer.Length / 2).Average(s => s * s));

    [Fact]
    public void Equalizer_raises_a_sine_at_a_boosted_band_and_leaves_a_far_band_alone()
    {
        var bands = FrequencyBands.CreateTenBandFlat();
        bands[5].Gain = 12f; // 1 kHz
        var eq = new CascadingEqualizer(SampleRate, 2, bands);

        var boosted = Sine(1000);
        var far = Sine(62);
        eq.Process(boosted, 2, SampleRate);
        eq.Reset();
        eq.Process(far, 2, SampleRate);

        Assert.InRange(Rms(boosted) / Rms(Sine(1000)), 3.5f, 4.5f); // +12 dB ≈ ×4
        Assert.InRange(Rms(far) / Rms(Sine(62)), 0.9f, 1.1f);
    }
}
