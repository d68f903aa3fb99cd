using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;

namespace IxdaRia.Audio.Devices.Native;

/// <summary>
/// The WASAPI IAudioCaptureClient interface under the names the capture calls:
/// GetStreamInfo = GetBuffer, SetStreamFlags = ReleaseBuffer, GetStreamFlags = GetNextPacketSize (vtable order).
/// </summary>
[ComImport]
[Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IStreamInfo
{
    void GetStreamInfo(out nint dataBuffer, out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition);
    void SetStreamFlags(int numFramesRead);
    void GetStreamFlags(out int numFramesInNextPacket);
}
