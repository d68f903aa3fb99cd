namespace IxdaRia.Core.Localization;

/// <summary>Log message templates of the control pipe.</summary>
public static class LogMessages
{
    public const string PipeServerStarting = "Pipe server listening on {PipeName}";
    public const string ControlPanelConnected = "Control panel connected";
    public const string PipeServerError = "Pipe server error; retrying";
    public const string IpcResponseSendFailed = "Failed to send IPC response";
    public const string PipeReceived = "Received command {Command}";
    public const string PipeDeserializeFailed = "Could not read IPC message: {Line}";
    public const string PipeConnectionEnded = "Pipe connection ended";
    public const string ClientDisconnected = "Control panel disconnected";
}
