using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using IxdaRia.Core.Models;

namespace IxdaRia.Core.IPC;

/// <summary>
/// Source-generated JSON context for IPC messages and payloads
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
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(float))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(BandGainPayload))]
[JsonSerializable(typeof(AppSettings))]
internal partial class IpcJsonContext : JsonSerializerContext
{
}
