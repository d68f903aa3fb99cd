/*
 * Describes one audio endpoint: its identity, type, state, format, volume and flags. Display
 * strings are computed from DeviceType and the format fields each time they are read, so they
 * always match the current values.
 */
namespace IxdaRia.Core.Models;

public class AudioDeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public AudioDeviceType DeviceType { get; set; }
    public AudioDeviceState State { get; set; }
    public int SampleRate { get; set; } = 48000;
    public int BitsPerSample { get; set; } = 32;
    public int Channels { get; set; } = 2;
    public float Volume { get; set; } = 1.0f;
    public bool IsDefault { get; set; }
    public bool IsVirtualDevice { get; set; }
    public bool IsMuted { get; set; }

    /// <summary>
    /// Any type not listed, including future enum values, falls back to "speaker".
    /// </summary>
    public string IconKey => DeviceType switch
    {
        AudioDeviceType.Speakers    => "speaker",
        AudioDeviceType.Headphones  => "headphones",
        AudioDeviceType.Bluetooth   => "bluetooth",
        AudioDeviceType.HDMI        => "hdmi",
        AudioDeviceType.USB         => "usb",
        AudioDeviceType.Wireless    => "wireless",
        AudioDeviceType.Virtual     => "virtual",
        _                           => "speaker"
    };

    /// <summary>
    /// Several types share an icon: Headphones and Bluetooth map to the same one, as do USB and
    /// Virtual; anything else gets the speaker.
    /// </summary>
    public string DeviceIcon => DeviceType switch
    {
        AudioDeviceType.Headphones => "🎧",
        AudioDeviceType.Bluetooth  => "🎧",
        AudioDeviceType.Wireless   => "📡",
        AudioDeviceType.HDMI       => "🖥",
        AudioDeviceType.USB        => "🔌",
        AudioDeviceType.Virtual    => "🔌",
        _                          => "🔊"
    };

    /// <summary>
    /// 48000 Hz at 32 bits gives "48kHz / 32bit", and 44100 gives "44.1kHz" because the format
    /// keeps at most one decimal.
    /// </summary>
    public string SampleRateDisplay => $"{SampleRate / 1000.0:0.#}kHz / {BitsPerSample}bit";
    /// <summary>
    /// Alias of DeviceId with no storage of its own, so writing either property changes both.
    /// </summary>
    public string Id { get => DeviceId; set => DeviceId = value; }
}
