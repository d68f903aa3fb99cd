/*
 * Groups the optional effects applied after equalization, each as an enable flag with its
 * parameters. Unset floats default to 0, and the explicit defaults give a 4:1 compressor, an
 * enabled limiter and a -14 normalization target.
 */
namespace IxdaRia.Core.Models;

public class AudioEnhancementSettings
{
    public bool CompressionEnabled { get; set; }
    public float CompressionThreshold { get; set; }
    public float CompressionRatio { get; set; } = 4.0f;
    public float CompressionAttack { get; set; } = 10.0f;
    public float CompressionRelease { get; set; } = 100.0f;
    public float CompressionMakeupGain { get; set; }

    /// <summary>
    /// The limiter is the only stage enabled by default; the others start off until a preset or the
    /// user turns them on.
    /// </summary>
    public bool LimiterEnabled { get; set; } = true;
    public float LimiterCeiling { get; set; }
    public float LimiterRelease { get; set; } = 50.0f;

    public bool LoudnessEnabled { get; set; }
    public float LoudnessIntensity { get; set; }

    public bool BassEnhancementEnabled { get; set; }
    public float BassEnhancementIntensity { get; set; } = 5.0f;
    public float BassEnhancementFrequency { get; set; } = 120.0f;

    public bool VoiceEnhancementEnabled { get; set; }
    public float VoiceEnhancementIntensity { get; set; }

    public bool DialogueEnhancementEnabled { get; set; }
    public float DialogueEnhancementIntensity { get; set; }

    public bool StereoWideningEnabled { get; set; }
    public float StereoWideningAmount { get; set; } = 5.0f;

    public bool VirtualSurroundEnabled { get; set; }
    public float VirtualSurroundIntensity { get; set; } = 5.0f;

    public bool DynamicNormalizationEnabled { get; set; }
    public float DynamicNormalizationTarget { get; set; } = -14.0f;

    public bool SmartVolumeEnabled { get; set; }
    public float SmartVolumeIntensity { get; set; }

    /// <summary>
    /// These five values carry no enable flag of their own.
    /// </summary>
    public float Clarity { get; set; }
    public float Ambience { get; set; }
    public float Surround { get; set; }
    public float DynamicBoost { get; set; }
    public float BassBoost { get; set; }

    /// <summary>
    /// Every member is a bool or float, so the shallow memberwise copy gives a fully independent
    /// object.
    /// </summary>
    public AudioEnhancementSettings Clone() => (AudioEnhancementSettings)MemberwiseClone();
}
