/*
 * Defines the newline-terminated JSON envelopes for inter-process requests and replies. An
 * IpcMessage carries a command, an optional payload and a target process id, and each IpcResponse
 * echoes a MessageId with a success flag, an error or a payload. The envelope is written with the
 * IpcJsonContext metadata, but the payload is a second JSON document held as a string and handled
 * through the shared Options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxdaRia.Core.IPC;

public class IpcMessage
{
    public IpcCommand Command { get; set; }
    public string? Payload { get; set; }
    /// <summary>
    /// Each new message takes the next value of a process-wide counter, incremented atomically, so
    /// ids are "1", "2", and so on within one process even when messages are built on several
    /// threads.
    /// </summary>
    public string MessageId { get; set; } = Interlocked.Increment(ref _msgCounter).ToString();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public uint TargetProcessId { get; set; }

    /// <summary>
    /// The resolver chain tries IpcJsonContext first and falls back to reflection for payload types
    /// it lacks; named literals let NaN or Infinity floats round-trip as strings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolverChain =
        {
            IpcJsonContext.Default,
            new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
        }
    };

    private static long _msgCounter = 0;

    /// <summary>
    /// The trailing "\n" marks where one message ends, so each serialized message takes exactly one
    /// line of the stream.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this, IpcJsonContext.Default.IpcMessage) + "\n";
    /// <summary>
    /// Trims the line terminator, including a CR, before parsing.
    /// </summary>
    public static IpcMessage? Deserialize(string json) => JsonSerializer.Deserialize(json.TrimEnd('\n', '\r'), IpcJsonContext.Default.IpcMessage);

    public void SetPayload<T>(T data) => Payload = JsonSerializer.Serialize(data, Options);
    /// <summary>
    /// Returns default, not an exception, when no payload was set.
    /// </summary>
    public T? GetPayload<T>() => Payload != null ? JsonSerializer.Deserialize<T>(Payload, Options) : default;
}

public class IpcResponse
{
    public string MessageId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Payload { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public string Serialize() => JsonSerializer.Serialize(this, IpcJsonContext.Default.IpcResponse) + "\n";
    public static IpcResponse? Deserialize(string json) => JsonSerializer.Deserialize(json.TrimEnd('\n', '\r'), IpcJsonContext.Default.IpcResponse);

    public T? GetPayload<T>() => Payload != null ? JsonSerializer.Deserialize<T>(Payload, IpcMessage.Options) : default;

    /// <summary>
    /// A null payload leaves Payload null, which makes GetPayload on the receiving side return
    /// default.
    /// </summary>
    public static IpcResponse Ok(string messageId, object? payload = null) => new()
    {
        MessageId = messageId,
        Success = true,
        Payload = payload != null ? JsonSerializer.Serialize(payload, IpcMessage.Options) : null
    };

    public static IpcResponse Fail(string messageId, string error) => new()
    {
        MessageId = messageId,
        Success = false,
        Error = error
    };
}
