using IxdaRia.Audio.Devices.Native;

namespace Text;

/// <summary>Strings of the audio layer: device paths, interface ids and messages.</summary>
internal static class StringTable
{
    public static string GetText9() => string.Empty;

    public static string GetText83() => ProcessLoopback.VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK;

    /// <summary>The IAudioCaptureClient interface id.</summary>
    public static string GetText84() => typeof(IAudioCaptureClient).GUID.ToString();

    public static string GetText85() => "Process loopback activation failed";
}
