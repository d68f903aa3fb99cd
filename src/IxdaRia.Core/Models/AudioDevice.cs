namespace IxdaRia.Core.Models;

/// <summary>
/// Represents an audio output device.
/// </summary>
public class AudioDevice
{
    /// <summary>
    /// Gets the unique device identifier.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the device name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets whether this is the default audio device.
    /// </summary>
    public bool IsDefault { get; }

    /// <summary>
    /// Gets whether this is a communications device.
    /// </summary>
    public bool IsDefaultCommunications { get; }

    /// <summary>
    /// Gets the device state.
    /// </summary>
    public AudioDeviceState State { get; }

    /// <summary>
    /// Gets whether the device is active.
    /// </summary>
    public bool IsActive => State == AudioDeviceState.Active;

    /// <summary>
    /// Gets whether the device is enabled.
    /// </summary>
    public bool IsEnabled => State != AudioDeviceState.Disabled;

    /// <summary>
    /// Gets the device type.
    /// </summary>
    public AudioDeviceType DeviceType { get; }

    /// <summary>
    /// With the defaults, a device with only an id and name is an active, non-default speaker.
    /// </summary>
    public AudioDevice(
        string id,
        string name,
        bool isDefault = false,
        bool isDefaultCommunications = false,
        AudioDeviceState state = AudioDeviceState.Active,
        AudioDeviceType deviceType = AudioDeviceType.Speakers)
    {
        // Equals and GetHashCode compare only Id, so a null Id would make hashing throw. Devices
        // with the same Id count as equal even if name or state differ.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        IsDefault = isDefault;
        IsDefaultCommunications = isDefaultCommunications;
        State = state;
        DeviceType = deviceType;
    }

    /// <summary>
    /// Gets the device type icon/description.
    /// </summary>
    public string GetDeviceTypeDescription() => DeviceType switch
    {
        AudioDeviceType.Speakers => "Built-in Speakers",
        AudioDeviceType.Headphones => "Headphones",
        AudioDeviceType.Bluetooth => "Bluetooth Device",
        AudioDeviceType.HDMI => "HDMI Output",
        AudioDeviceType.USB => "USB Audio Device",
        AudioDeviceType.Wireless => "Wireless Device",
        AudioDeviceType.Virtual => "Virtual Audio Device",
        _ => "Audio Device"
    };

    /// <summary>
    /// Returns string representation of device.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Determines equality with another device.
    /// </summary>
    public override bool Equals(object? obj) => obj is AudioDevice other && Id == other.Id;

    /// <summary>
    /// Gets hash code for device.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>
/// Audio device state.
/// </summary>
public enum AudioDeviceState
{
    /// <summary>
    /// Active is the only state where IsActive is true.
    /// </summary>
    Active,
    /// <summary>
    /// Disabled is the only state that makes IsEnabled false. NotPresent and Unplugged devices
    /// still count as enabled.
    /// </summary>
    Disabled,
    NotPresent,
    Unplugged
}

/// <summary>
/// Audio device type classification.
/// </summary>
public enum AudioDeviceType
{
    Speakers,
    Headphones,
    Bluetooth,
    HDMI,
    USB,
    Wireless,
    Virtual,
    /// <summary>
    /// Unknown has no case of its own in GetDeviceTypeDescription, so it falls through to "Audio
    /// Device".
    /// </summary>
    Unknown
}
