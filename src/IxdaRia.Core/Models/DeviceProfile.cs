/*
 * Per-device overrides: preset, master gain, volume, bypass and auto-activation for one endpoint.
 */
namespace IxdaRia.Core.Models;

public class DeviceProfile
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string ActivePresetId { get; set; } = string.Empty;
    public float MasterGain { get; set; }
    public float Volume { get; set; } = 1.0f;
    public bool IsBypassed { get; set; }
    public bool AutoActivate { get; set; } = true;
    /// <summary>
    /// Both custom fields are nullable, so a profile can leave bands or enhancements unspecified.
    /// </summary>
    public List<EqualizerBand>? CustomBands { get; set; }
    public AudioEnhancementSettings? CustomEnhancements { get; set; }
}
