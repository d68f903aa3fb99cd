/*
 * One peaking band: centre frequency, gain, Q, bandwidth and an enable flag, with a label
 * formatted from the frequency.
 */
namespace IxdaRia.Core.Models;

public class EqualizerBand
{
    public float Frequency { get; set; }
    public float Gain { get; set; }
    public float Q { get; set; } = 1.41f;
    public float Bandwidth { get; set; } = 1.0f;
    public bool IsEnabled { get; set; } = true;

    public string Label => FormatFrequency(Frequency);

    public EqualizerBand() { }

    /// <summary>
    /// Bandwidth and IsEnabled keep their initializer defaults of 1.0 and true.
    /// </summary>
    public EqualizerBand(float frequency, float gain = 0f, float q = 1.41f)
    {
        Frequency = frequency;
        Gain = gain;
        Q = q;
    }

    /// <summary>
    /// Copies all five settable properties into a separate instance.
    /// </summary>
    public EqualizerBand Clone() => new()
    {
        Frequency = Frequency,
        Gain = Gain,
        Q = Q,
        Bandwidth = Bandwidth,
        IsEnabled = IsEnabled
    };

    /// <summary>
    /// 1000 gives "1 kHz", 12500 gives "12.5 kHz" and 250 gives "250 Hz".
    /// </summary>
    private static string FormatFrequency(float freq) =>
        freq >= 1000 ? $"{freq / 1000f:0.##} kHz" : $"{freq:0} Hz";
}
