using IxdaRia.Core.Interfaces;
using System;

namespace IxdaRia.DSP.Effects;

/// <summary>
/// Downward compressor that reduces the loudest parts of the audio signal,
/// narrowing the dynamic range. Useful for background listening without the
/// signal breathing or pumping. Includes attack/release smoothing and
/// a soft knee for transparent compression.
/// </summary>
public class DynamicRangeCompressor : IDspProcessor
{
    private float _thresholdDb = -20f;
    private float _ratio = 4f;
    private float _attackMs = 10f;
    private float _releaseMs = 100f;
    private float _makeupGainDb = 0f;
    private float _kneeDb = 6f;

    public string Name => nameof(DynamicRangeCompressor);
    public bool IsEnabled { get; set; } = false;
    public int Order => 50;

    /// <summary>Threshold in dB, signals above this are compressed (-40 to 0).</summary>
    public float ThresholdDb { get => _thresholdDb; set => _thresholdDb = value; }

    /// <summary>Compression ratio (1 = no compression, 20 = limit).</summary>
    public float Ratio { get => _ratio; set => _ratio = value; }

    /// <summary>Time in ms for the compressor to respond to level increases.</summary>
    public float AttackMs { get => _attackMs; set => _attackMs = value; }

    /// <summary>Time in ms for the compressor to release after level drops.</summary>
    public float ReleaseMs { get => _releaseMs; set => _releaseMs = value; }

    /// <summary>Make-up gain applied after compression in dB.</summary>
    public float MakeupGainDb { get => _makeupGainDb; set => _makeupGainDb = value; }

    /// <summary>Width of the soft knee region in dB (0 = hard knee, 24 = very soft).</summary>
    public float KneeDb { get => _kneeDb; set => _kneeDb = value; }

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled) return;

        // Convert attack/release times to per-sample coefficients
        float attackCoeff = MathF.Exp(-1f / (AttackMs * 0.001f * sampleRate));
        // Per-sample one-pole coefficients. For example, 10 ms at 48000 Hz gives exp(-1/480) ≈
        // 0.9979.
        float releaseCoeff = MathF.Exp(-1f / (ReleaseMs * 0.001f * sampleRate));
        float makeupLinear = Utils.FastMath.DbToLinear(MakeupGainDb);

        // Half-width of the knee region
        float kneeHalf = KneeDb / 2f;

        // Process in frames (all channels of one audio sample together)
        for (int i = 0; i < buffer.Length; i += channels)
        {
            // Find peak across channels in this frame
            float frameMax = 0f;
            // The bound check covers a last frame cut short when the buffer length is not a
            // multiple of channels.
            for (int ch = 0; ch < channels && i + ch < buffer.Length; ch++)
            {
                float abs = MathF.Abs(buffer[i + ch]);
                if (abs > frameMax) frameMax = abs;
            }

            // Convert to dB
            float inputDb = Utils.FastMath.LinearToDb(frameMax);

            // Attack/release of the envelope follower
            float coeff = inputDb > _envelope ? attackCoeff : releaseCoeff;
            // The envelope is smoothed in dB and carried across calls, so block boundaries do not
            // reset the gain.
            _envelope = coeff * _envelope + (1f - coeff) * inputDb;

            // Calculate gain reduction with soft knee
            float gainDb = 0f;
            // Worked example with the defaults (-20 dB, 4:1, 6 dB knee): an envelope of -10 gives
            // 10 over. That is above the 3 dB half-knee, so the reduction is 10 × 0.75 = 7.5 dB.
            float overThreshold = _envelope - ThresholdDb;

            if (overThreshold > kneeHalf)
            {
                // Above knee: full compression
                gainDb = overThreshold * (1f - 1f / Ratio);
            }
            else if (overThreshold > -kneeHalf)
            {
                // Inside knee: smooth quadratic transition
                float x = overThreshold + kneeHalf;
                // At overThreshold = kneeHalf, x equals KneeDb, and this gives kneeHalf × (1 -
                // 1/Ratio), the same value as the line above, so the curve has no step. With
                // KneeDb 0 this branch can never be reached.
                gainDb = (x * x) / (2f * KneeDb) * (1f - 1f / Ratio);
            }

            // Apply gain reduction + make-up gain to all channels in this frame
            float multiplier = Utils.FastMath.DbToLinear(-gainDb) * makeupLinear;
            for (int ch = 0; ch < channels && i + ch < buffer.Length; ch++)
                buffer[i + ch] *= multiplier;
        }
    }

    /// <summary>
    /// The envelope starts at -100 dB, which is treated as silence, so the first loud frame goes
    /// through the attack.
    /// </summary>
    private float _envelope = -100f;

    public void Reset()
    {
        // Clears the level history so the next audio starts with no gain reduction held over.
        _envelope = -100f;
    }
}
