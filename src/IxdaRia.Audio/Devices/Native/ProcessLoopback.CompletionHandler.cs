/*
 * Turns the native callback that ends an asynchronous audio-interface activation into a .NET task,
 * so the capture code can await the activated object or the failure.
 */
namespace Activation;

using IxdaRia.Audio.Devices.Native;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Text;

/// <summary>
/// Implements <c>IActivateAudioInterfaceCompletionHandler</c>.
/// This is where we get notified that the process-loopback activation is done.
/// </summary>
internal class ActivationCompletionHandler : ProcessLoopback.IActivateAudioInterfaceCompletionHandler
{
    /// <summary>
    /// Completed by ActivateCompleted; whoever awaits GetActivationTask resumes with the activated
    /// interface or an exception.
    /// </summary>
    private TaskCompletionSource<object?> _tcs = new();

    public Task<object?> GetActivationTask() => _tcs.Task;

    public void ActivateCompleted(ProcessLoopback.IActivateAudioInterfaceAsyncOperation activateOperation)
    {
        try
        {
            activateOperation.GetActivateResult(out int hr, out object? result);
            // Any non-zero HRESULT faults the task, with hr kept as the COMException error code.
            if (hr != 0)
            {
                _tcs.SetException(new COMException(StringTable.GetText85(), hr));
            }
            else
            {
                _tcs.SetResult(result);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from reading the result fault the task rather than escaping into the
            // native caller.
            _tcs.SetException(ex);
        }
    }
}
