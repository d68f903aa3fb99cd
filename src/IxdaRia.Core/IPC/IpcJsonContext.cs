using IxdaRia.Core.Models;
using System.Text.Json.Serialization;

namespace IxdaRia.Core.IPC;

/// <summary>
/// JSON source generator context for AOT compatibility.
/// </summary>
[JsonSerializable(typeof(IpcMessage))]
[JsonSerializable(typeof(IpcResponse))]
[JsonSerializable(typeof(AudioEnhancementSettings))]
[JsonSerializable(typeof(EqualizerPreset))]
[JsonSerializable(typeof(List<EqualizerPreset>))]
[JsonSerializable(typeof(List<EqualizerBand>))]
[JsonSerializable(typeof(List<AudioSessionInfo>))]
[JsonSerializable(typeof(List<AudioDeviceInfo>))]
[JsonSerializable(typeof(Dictionary<string, EqualizerPreset>))]
[JsonSerializable(typeof(Dictionary<string, DateTime>))]
[JsonSerializable(typeof(AudioDeviceInfo))]
[JsonSerializable(typeof(DeviceProfile))]
[JsonSerializable(typeof(AudioLevelData))]
[JsonSerializable(typeof(BandGainPayload))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(float))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(uint))]
internal partial class IpcJsonContext : JsonSerializerContext
{
}
