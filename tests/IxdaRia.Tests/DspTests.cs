/*
 * Checks each DSP processor and the chain against synthetic signals. Sine builds an interleaved
 * stereo tone, the processors change it in place, and Rms or GainAt turn the result into a level
 * ratio against an untouched copy. Levels are measured over the second half of the buffer so that
 * filter start-up does not count. GainAt resets the processor before each run so that state from
 * an earlier signal does not carry over.
 */
using IxdaRia.Core.Constants;
using IxdaRia.Core.Interfaces;
using IxdaRia.DSP.Analysis;
using IxdaRia.DSP.Effects;
using IxdaRia.DSP.Filters;
using IxdaRia.DSP.Pipeline;

namespace IxdaRia.Tests;

public class DspTests
{
    /// <summary>
    /// Shared with the pipeline tests and TestSupport.Format, so every buffer in these tests is 48
    /// kHz stereo.
    /// </summary>
    internal const int SampleRate = 48000;

    /// <summary>Interleaved stereo sine, the same on both channels.</summary>
    internal static float[] Sine(float frequency, float amplitude = 0.25f, int frames = 9600)
    {
        // Two floats per frame, left then right; the default of 9600 frames is 0.2 s at 48 kHz.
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
        // Clears the filter state left by the 1 kHz run so that the 62 Hz measurement starts from
        // rest.
        eq.Reset();
        eq.Process(far, 2, SampleRate);

        // +12 dB is 10^(12/20) ≈ 3.98 in amplitude, hence the 3.5 to 4.5 window; the far tone must
        // stay within ±10%.
        Assert.InRange(Rms(boosted) / Rms(Sine(1000)), 3.5f, 4.5f); // +12 dB ≈ ×4
        Assert.InRange(Rms(far) / Rms(Sine(62)), 0.9f, 1.1f);
    }

    /// <summary>Output RMS over input RMS for a sine through a fresh run of the processor.</summary>
    private static float GainAt(IDspProcessor processor, float frequency, float amplitude = 0.25f)
    {
        processor.Reset();
        var buffer = Sine(frequency, amplitude);
        processor.Process(buffer, 2, SampleRate);
        // Dividing by the RMS of an untouched sine of the same frequency and amplitude gives the
        // linear gain, for example 2 for +6 dB.
        return Rms(buffer) / Rms(Sine(frequency, amplitude));
    }

    [Fact]
    public void BassEnhancer_raises_lows_more_than_highs()
    {
        var bass = new BassEnhancer { IsEnabled = true, Intensity = 8 };
        // A relative check: the 60 Hz gain must beat 1.5 times the 4 kHz gain, whatever the
        // absolute levels are.
        Assert.True(GainAt(bass, 60) > 1.5f * GainAt(bass, 4000));
    }

    [Fact]
    public void VoiceEnhancer_raises_presence_more_than_lows()
    {
        var voice = new VoiceEnhancer { IsEnabled = true, Intensity = 8 };
        Assert.True(GainAt(voice, 2500) > 1.5f * GainAt(voice, 100));
    }

    [Fact]
    public void StereoWidener_scales_the_side_signal_with_its_width()
    {
        IEnumerable<float> Widen(float width)
        {
            // As mid and side, frame (0.8, 0.2) is mid 0.5 and side 0.3, and frame (-0.4, 0.1) is
            // mid -0.15 and side -0.25. Width 0 drops the side, while width 10 doubles it, giving
            // 0.5±0.6 and -0.15∓0.5.
            float[] buffer = [0.8f, 0.2f, -0.4f, 0.1f];
            new StereoWidener { IsEnabled = true, Width = width }.Process(buffer, 2, SampleRate);
            // Rounded to four places so that float error cannot break the exact comparison.
            return buffer.Select(v => MathF.Round(v, 4));
        }

        Assert.Equal([0.5f, 0.5f, -0.15f, -0.15f], Widen(0)); // mono
        Assert.Equal([1.1f, -0.1f, -0.65f, 0.35f], Widen(10)); // side doubled
    }

    [Fact]
    public void VirtualSurround_feeds_each_channel_into_the_other()
    {
        var buffer = new float[2000];
        for (int i = 0; i < buffer.Length; i += 2) buffer[i] = 0.5f; // left only
        new VirtualSurround { IsEnabled = true, Intensity = 10 }.Process(buffer, 2, SampleRate);
        // buffer[^1] is the right sample of the last frame, where the delayed left has long
        // arrived: 0.3 × 0.5 = 0.15.
        Assert.Equal(0.15f, buffer[^1], 0.001f); // 0.3 of the delayed left
    }

    [Fact]
    public void Compressor_turns_loud_audio_down_and_leaves_quiet_audio_alone()
    {
        var compressor = new DynamicRangeCompressor { IsEnabled = true, ThresholdDb = -20, Ratio = 4 };
        // A 0.9 sine peaks near -1 dB, far above the -20 dB threshold, and must drop below half
        // its level; a 0.01 sine (-40 dB) must pass within 2%.
        Assert.True(GainAt(compressor, 1000, 0.9f) < 0.5f);
        Assert.Equal(1f, GainAt(compressor, 1000, 0.01f), 0.02f);

        // Steady levels just inside and just above the soft knee's upper edge (-17 dB) are turned down alike.
        float GainDbAt(float inputDb)
        {
            // dB to linear level, for example -17 dB ≈ 0.141.
            var level = MathF.Pow(10f, inputDb / 20f);
            // 96000 samples are 48000 stereo frames, one second of constant level, so the gain has
            // settled by the last sample.
            var buffer = Enumerable.Repeat(level, 96000).ToArray();
            compressor.Reset();
            compressor.Process(buffer, 2, SampleRate);
            return 20f * MathF.Log10(buffer[^1] / level);
        }
        // Readings 0.1 dB either side of the edge must agree within 0.2 dB, so the gain curve has
        // no step at the knee.
        Assert.Equal(GainDbAt(-16.9f), GainDbAt(-17.1f), 0.2f);
    }

    [Fact]
    public void Limiter_keeps_peaks_under_its_ceiling()
    {
        // Amplitude 2 is about +6 dB, far over a -6 dB ceiling of 10^(-6/20) ≈ 0.501; the bound
        // 0.502 leaves room for rounding.
        var buffer = Sine(1000, 2f);
        new Limiter { CeilingDb = -6 }.Process(buffer, 2, SampleRate);
        Assert.True(buffer.Max(MathF.Abs) <= 0.502f);
    }

    [Fact]
    public void GainController_applies_its_gain_in_dB()
    {
        // 6.02 dB is 10^(6.02/20) ≈ 2.0, and with soft clipping off the doubled 0.25 sine peaks at
        // 0.5 unbent.
        var gain = new GainController { GainDb = 6.02f, SoftClipEnabled = false };
        Assert.Equal(2f, GainAt(gain, 1000), 0.02f);

        gain = new GainController { SoftClipEnabled = true };
        float[] peaks = [0.94f, 0.96f, -0.96f];
        // With one channel each value is its own frame: 0.94, below 0.95, passes as it is, while
        // ±0.96 comes out only slightly lower.
        gain.Process(peaks, 1, SampleRate);
        Assert.Equal([0.94f, 0.9599f, -0.9599f], peaks.Select(v => MathF.Round(v, 4))); // soft clipping bends above 0.95, with no jump
    }

    [Fact]
    public void SmartVolume_brings_quiet_audio_up_toward_its_target()
    {
        var smart = new SmartVolume { IsEnabled = true, Intensity = 10, TargetDb = -12 };
        // A 0.02 sine is about -34 dB, well under the -12 dB target, and must more than double.
        Assert.True(GainAt(smart, 1000, 0.02f) > 2f);
    }

    [Fact]
    public void DspChain_runs_enabled_processors_in_Order_whatever_the_order_they_were_added_in()
    {
        var chain = new DspChain();
        chain.Add(new Limiter());
        chain.Add(new GainController());
        chain.Add(new BassEnhancer());
        chain.Add(new CascadingEqualizer(SampleRate, 2, FrequencyBands.CreateTenBandFlat()));
        // Processors reads back sorted ascending by Order, whatever order the processors were
        // added in.
        Assert.Equal([10, 20, 90, 95], chain.Processors.Select(p => p.Order));

        chain.Get<GainController>()!.GainDb = 12; // ×4, then limited to the ceiling
        chain.Get<GainController>()!.Reset();
        var buffer = Sine(1000, 0.5f);
        chain.Process(buffer, 2, SampleRate);
        // A 0.5 sine times about 4 would peak near 2, so a maximum at or under 0.97 shows the
        // limiter ran after the gain.
        Assert.True(buffer.Max() <= 0.97f);

        // GainDb is still 12, so a 0.1 peak that comes through within 0.005 shows the disabled
        // stage is skipped.
        chain.SetEnabled(nameof(GainController), false);
        buffer = Sine(1000, 0.1f);
        chain.Process(buffer, 2, SampleRate);
        Assert.Equal(0.1f, buffer.Max(), 0.005f);
    }

    [Fact]
    public void FftAnalyzer_finds_the_bin_of_a_sine()
    {
        var analyzer = new FftAnalyzer(2048);
        // 40 × 48000 / 2048 = 937.5 Hz, which fills a 2048-frame window exactly and lands on bin
        // 40.
        analyzer.AddSamples(Sine(40 * SampleRate / 2048f, 0.5f, 2048), 2); // centre of bin 40
        analyzer.ComputeSpectrum();

        Assert.Equal(40, Array.IndexOf(analyzer.SpectrumDb, analyzer.SpectrumDb.Max()));
        // PeakLevel must report the tone's 0.5 amplitude.
        Assert.Equal(0.5f, analyzer.PeakLevel, 0.01f);
    }
}
