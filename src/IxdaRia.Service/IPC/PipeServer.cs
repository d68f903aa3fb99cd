/*
 * Accepts connections on a named pipe in a loop and reads each client's UTF-8 text line by line as
 * IPC messages. Each parsed message goes to MessageReceived subscribers along with a callback that
 * writes a response back to that same client. Accepted pipes live in a lock-guarded list shared by
 * the per-client read loops, BroadcastAsync and Dispose. A client leaves the list when its read
 * loop ends or when a broadcast write to it throws.
 */
using System.IO.Pipes;
using System.Text;
using IxdaRia.Core.IPC;
using IxdaRia.Core.Localization;
using Microsoft.Extensions.Logging;

namespace IxdaRia.Service.IPC;

/// <summary>
/// Named-pipe server that accepts connections from the control panel
/// and raises <see cref="MessageReceived"/> for each IPC command. Supports multiple
/// simultaneous client connections.
/// </summary>
public class PipeServer : IDisposable
{
    private const string PipeName = "IxdaRia.Control";
    private readonly ILogger<PipeServer> _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guarded by _clientLock.
    /// </summary>
    private readonly List<ClientConnection> _clients = new();
    private readonly object _clientLock = new();

    /// <summary>
    /// Reply is bound to the sending client; it blocks until the write finishes and logs instead of
    /// throwing on failure.
    /// </summary>
    public event EventHandler<(IpcMessage Message, Action<IpcResponse> Reply)>? MessageReceived;

    public PipeServer(ILogger<PipeServer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Run the pipe accept loop until cancelled.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellation)
    {
        // Either the caller's token or Dispose, through _cts, stops the accept loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _cts.Token);
        _logger.LogInformation(LogMessages.PipeServerStarting, PipeName);

        while (!linked.Token.IsCancellationRequested)
        {
            try
            {
                // A new server instance is created for each connection; MaxAllowedServerInstances
                // lets several clients stay connected on one pipe name.
                var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                try
                {
                    await pipe.WaitForConnectionAsync(linked.Token);
                }
                catch
                {
                    // The instance never connected, so it is released here; a cancellation then
                    // reaches the OperationCanceledException handler and ends the loop.
                    pipe.Dispose();
                    throw;
                }
                _logger.LogInformation(LogMessages.ControlPanelConnected);

                var client = new ClientConnection(pipe);
                lock (_clientLock) _clients.Add(client);
                // Not awaited, so the loop goes straight back to accepting the next client.
                _ = HandleClientAsync(client, linked.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, LogMessages.PipeServerError);
                // Cancellation during this delay is thrown from inside a catch block, so it leaves
                // StartAsync as an exception.
                await Task.Delay(1000, linked.Token);
            }
        }
    }

    /// <summary>
    /// Send a response to every connected client.
    /// </summary>
    public async Task BroadcastAsync(IpcResponse response)
    {
        ClientConnection[] snapshot;
        // Copying under the lock lets the awaited sends run without holding it, and lets
        // RemoveClient take the lock.
        lock (_clientLock) snapshot = _clients.ToArray();

        foreach (var client in snapshot)
        {
            try
            {
                await client.SendLineAsync(response.Serialize());
            }
            catch
            {
                // Removing the client disposes its pipe, which also ends that client's read loop.
                RemoveClient(client);
            }
        }
    }

    private async Task HandleClientAsync(ClientConnection client, CancellationToken cancellation)
    {
        // As a local function it captures client, so replies reach only the pipe the message came
        // from.
        void Reply(IpcResponse response)
        {
            try
            {
                client.SendLineAsync(response.Serialize()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, LogMessages.IpcResponseSendFailed);
            }
        }

        try
        {
            // leaveOpen leaves the pipe's lifetime to ClientConnection.
            using var reader = new StreamReader(client.Pipe, Encoding.UTF8, true, leaveOpen: true);

            while (!cancellation.IsCancellationRequested && client.Pipe.IsConnected)
            {
                var line = await reader.ReadLineAsync(cancellation);
                if (line == null) break; // Client disconnected

                try
                {
                    // A null result is skipped silently; an exception is logged with the raw line,
                    // and reading continues.
                    var msg = IpcMessage.Deserialize(line);
                    if (msg != null)
                    {
                        _logger.LogDebug(LogMessages.PipeReceived, msg.Command);
                        MessageReceived?.Invoke(this, (msg, Reply));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, LogMessages.PipeDeserializeFailed, line);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, LogMessages.PipeConnectionEnded);
        }
        finally
        {
            // Runs on every exit from the read loop: a clean disconnect, a cancellation or a read
            // error.
            RemoveClient(client);
            _logger.LogInformation(LogMessages.ClientDisconnected);
        }
    }

    private void RemoveClient(ClientConnection client)
    {
        // Can run twice for one client, once from a broadcast failure and once from the read loop;
        // the second Remove simply returns false.
        lock (_clientLock) _clients.Remove(client);
        client.Dispose();
    }

    public void Dispose()
    {
        _cts.Cancel();
        lock (_clientLock)
        {
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
    }

    /// <summary>A connected control-panel client with a serialised write path.</summary>
    private class ClientConnection : IDisposable
    {
        public NamedPipeServerStream Pipe { get; }
        /// <summary>
        /// Permits one write at a time, so Reply and BroadcastAsync output cannot interleave on the
        /// pipe.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public ClientConnection(NamedPipeServerStream pipe) => Pipe = pipe;

        public async Task SendLineAsync(string message)
        {
            await _writeLock.WaitAsync();
            try
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                await Pipe.WriteAsync(bytes);
                await Pipe.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public void Dispose()
        {
            // Errors from the pipe are ignored so that the semaphore is still disposed.
            try { Pipe.Dispose(); } catch { }
            _writeLock.Dispose();
        }
    }
}
