using System.IO.Pipes;
using System.Text;
using IxdaRia.Core.IPC;

namespace IxdaRia.UI.Services;

/// <summary>
/// Named pipe client that connects to the background service.
/// Provides async request-response communication.
/// Write access is serialized with a semaphore to prevent race conditions
/// when concurrent callers send commands simultaneously.
/// </summary>
public class ServiceClient : IDisposable
{
    private const string PipeName = "IxdaRia.Control";
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public bool IsConnected => _pipe?.IsConnected == true;
    /// <summary>True if a command is currently in flight (write lock held).</summary>
    public bool IsBusy => _writeLock.CurrentCount == 0;

    public event EventHandler<bool>? ConnectionChanged;

    public async Task<bool> ConnectAsync(int timeoutMs = 3000)
    {
        try
        {
            // Drops any earlier pipe first so a reconnect never leaks it; this also raises
            // ConnectionChanged(false) before a successful connect.
            Disconnect();
            _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await _pipe.ConnectAsync(timeoutMs);
            // leaveOpen keeps the pipe alive when the reader or writer is disposed; Disconnect
            // disposes the pipe itself.
            _reader = new StreamReader(_pipe, Encoding.UTF8, leaveOpen: true);
            _writer = new StreamWriter(_pipe, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };
            ConnectionChanged?.Invoke(this, true);
            return true;
        }
        catch
        {
            Disconnect();
            return false;
        }
    }

    /// <summary>
    /// Sends a command and waits for the response.
    /// Write access is serialized — only one command at a time.
    /// Returns null if not connected or send fails.
    /// </summary>
    public async Task<IpcResponse?> SendAsync(IpcCommand command, object? payload = null, uint targetProcessId = 0)
    {
        if (!IsConnected) return null;

        try
        {
            var message = new IpcMessage { Command = command, TargetProcessId = targetProcessId };
            if (payload != null) message.SetPayload(payload);

            // The lock covers both the write and the read, so each response is paired with the
            // request that caused it.
            await _writeLock.WaitAsync();
            try
            {
                // Responses are read one line per request, so any trailing newline is stripped to
                // send exactly one line.
                await _writer!.WriteLineAsync(message.Serialize().TrimEnd('\n'));
                await _writer.FlushAsync();
                var responseJson = await _reader!.ReadLineAsync();
                // Null means the stream ended.
                if (responseJson == null) return null;
                return IpcResponse.Deserialize(responseJson);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch
        {
            // Any failure, including a bad response, drops the connection; callers must
            // ConnectAsync again.
            Disconnect();
            return null;
        }
    }

    /// <summary>Sends a command and deserializes the response payload.</summary>
    public async Task<T?> SendAsync<T>(IpcCommand command, object? payload = null, uint targetProcessId = 0)
    {
        var response = await SendAsync(command, payload, targetProcessId);
        // A failed response and an empty payload both give default.
        return response?.Success == true ? response.GetPayload<T>() : default;
    }

    public void Disconnect()
    {
        try { _reader?.Dispose(); _writer?.Dispose(); _pipe?.Dispose(); } catch { }
        _pipe = null;
        _reader = null;
        _writer = null;
        ConnectionChanged?.Invoke(this, false);
    }

    public void Dispose()
    {
        Disconnect();
        _writeLock.Dispose();
    }
}
