// Stand-in for Windows Core Audio (NAudio.Wasapi): the enums and interfaces the project names.
// COM interfaces that only Windows-only code calls are declarations here.
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render = 0, Capture = 1 }

    public enum Role { Console = 0, Multimedia = 1, Communications = 2 }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8 }

    public enum AudioClientShareMode { Shared, Exclusive }

    [Flags]
    public enum AudioClientStreamFlags : uint { Loopback = 0x20000, EventCallback = 0x40000 }

    [Flags]
    public enum AudioClientBufferFlags { None = 0, Silent = 2 }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    /// <summary>Receives endpoint changes. The stand-in's endpoints never change while it runs.</summary>
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }

    /// <summary>One audio session; here the session of one running process.</summary>
    public interface IAudioSessionControl { }

    /// <summary>Declaration only: process-loopback capture (Windows-only) activates it through Mmdevapi.dll.</summary>
    public interface IAudioClient
    {
        int Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long hnsBufferDuration, long hnsPeriodicity, WaveFormat pFormat, ref Guid audioSessionGuid);
        int Start();
        int Stop();
        int SetEventHandle(IntPtr eventHandle);
        int GetService(Guid interfaceId, out object interfacePointer);
    }
}
