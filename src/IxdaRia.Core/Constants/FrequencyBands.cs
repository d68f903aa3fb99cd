using IxdaRia.Core.Models;

namespace IxdaRia.Core.Constants;

public static class FrequencyBands
{
    /// <summary>The ten ISO octave bands from 31 Hz to 16 kHz, all at 0 dB.</summary>
    public static List<EqualizerBand> CreateTenBandFlat() =>
        [.. new float[] { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 }.Select(f => new EqualizerBand(f))];
}
