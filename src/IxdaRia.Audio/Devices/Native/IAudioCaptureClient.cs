using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;

namespace IxdaRia.Audio.Devices.Native;

/// <summary>The WASAPI IAudioCaptureClient interface (NAudio keeps its own declaration internal).</summary>
[ComImport]
[Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClient
{
    void GetBuffer(out nint dataBuffer, out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition);
    void ReleaseBuffer(int numFramesRead);
    void GetNextPacketSize(out int numFramesInNextPacket);
}
