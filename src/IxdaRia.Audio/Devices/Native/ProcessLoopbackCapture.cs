/*
 * Records the audio that a given process and its child processes render, and delivers it through
 * DataAvailable. The constructor activates an audio client through ActivationCompletionHandler and
 * blocks until that finishes. It then sets the client up for shared-mode, event-driven loopback in
 * the requested format and gets a capture client. StartRecording starts the client and a thread
 * that waits on an auto-reset event and drains every pending packet. StopRecording clears the
 * _isCapturing flag that both threads share, wakes the thread and waits for it. Dispose stops
 * recording and then releases the COM objects.
 */
namespace IxdaRia.Audio.Devices.Native;

using Activation;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Text;

/// <summary>
/// A minimal capture class that performs process-specific loopback recording.
/// </summary>
public class ProcessLoopbackCapture : IWaveIn
{
    private IAudioClient? _audioClient;
    private IAudioCaptureClient? _captureClient;
    private WaveFormat _waveFormat;
    private Thread? _captureThread;
    /// <summary>
    /// StartRecording and StopRecording write this flag on the caller's thread, and the capture
    /// loop reads it to decide whether to keep running.
    /// </summary>
    private bool _isCapturing;
    /// <summary>
    /// Auto-reset event that the audio client signals when data is ready; StopRecording also sets
    /// it to wake the waiting thread.
    /// </summary>
    private EventWaitHandle? _eventWaiter;

    // We'll store events in private fields:
    private event EventHandler<WaveInEventArgs>? _dataAvailable;
    private event EventHandler<StoppedEventArgs>? _recordingStopped;

    /// <summary>
    /// The client keeps the format given at construction, but the capture loop works out its frame
    /// size from whatever this holds when recording starts.
    /// </summary>
    public WaveFormat WaveFormat
    {
        get => _waveFormat;
        set => _waveFormat = value;
    }

    public event EventHandler<WaveInEventArgs> DataAvailable
    {
        add { _dataAvailable += value; }
        remove { _dataAvailable -= value; }
    }

    public event EventHandler<StoppedEventArgs> RecordingStopped
    {
        add { _recordingStopped += value; }
        remove { _recordingStopped -= value; }
    }

    /// <summary>
    /// Constructs a ProcessLoopback capture instance for the specified PID using the requested capture format.
    /// </summary>
    public ProcessLoopbackCapture(uint processId, WaveFormat captureFormat)
    {
        _waveFormat = captureFormat;
        try
        {
            ActivateAudioClientAsync(processId).GetAwaiter().GetResult();
        }
        catch
        {
            // Releases whatever was created before the failure; StopRecording returns at once
            // because capture never started.
            Dispose();
            throw;
        }
    }

    private async Task ActivateAudioClientAsync(uint processId)
    {
        var completionSource = new ActivationCompletionHandler();
        // INCLUDE_TARGET_PROCESS_TREE captures the target process together with its descendants.
        var audioClientActivationParams = new ProcessLoopback.AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = ProcessLoopback.AUDIOCLIENT_ACTIVATION_TYPE.PROCESS_LOOPBACK,
            ProcessLoopbackParams = new ProcessLoopback.PROCESS_LOOPBACK_PARAMS
            {
                TargetProcessId = processId,
                ProcessLoopbackMode = ProcessLoopback.PROCESS_LOOPBACK_MODE.INCLUDE_TARGET_PROCESS_TREE
            }
        };

        // The blob in the activation PROPVARIANT holds only a pointer, so the struct is copied
        // into unmanaged memory. It is freed only after the awaited activation and the client
        // setup have finished.
        IntPtr unmanagedParams = Marshal.AllocHGlobal(Marshal.SizeOf(audioClientActivationParams));
        Marshal.StructureToPtr(audioClientActivationParams, unmanagedParams, false);

        try
        {
            PropVariant activateParams = new PropVariant();
            activateParams.VarType = (short)VarEnum.VT_BLOB;
            activateParams.Blob.Size = (uint)Marshal.SizeOf(audioClientActivationParams);
            activateParams.Blob.Data = unmanagedParams;

            IntPtr unmanagedActivateParams = Marshal.AllocHGlobal(Marshal.SizeOf(activateParams));
            Marshal.StructureToPtr(activateParams, unmanagedActivateParams, false);

            try
            {
                // The returned operation object is discarded; the result arrives through
                // completionSource.ActivateCompleted.
                ProcessLoopback.ActivateAudioInterfaceAsync(
                    StringTable.GetText83(),
                    ProcessLoopback.IID_IAudioClient,
                    unmanagedActivateParams,
                    completionSource,
                    out _
                );

                // Wait for activation to complete.
                var activateResult = await completionSource.GetActivationTask().ConfigureAwait(false);
                _audioClient = (IAudioClient)activateResult!;

                // Initialize for event-driven loopback capture.
                long hnsRequestedDuration = 10_000_000L; // 1s in 100ns increments
                Guid sessionGuid = Guid.Empty;
                // Loopback captures what is being rendered, and EventCallback makes the client
                // signal the handle registered below instead of needing to be polled.
                _audioClient.Initialize(
                    AudioClientShareMode.Shared,
                    AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
                    hnsRequestedDuration,
                    0,
                    _waveFormat,
                    ref sessionGuid
                );

                // Create an event that the system triggers whenever new audio data arrives.
                _eventWaiter = new EventWaitHandle(false, EventResetMode.AutoReset);
                // Only the raw handle is passed, so the EventWaitHandle must not be disposed while
                // the client can still signal it; Dispose stops recording before disposing it.
                _audioClient.SetEventHandle(_eventWaiter.SafeWaitHandle.DangerousGetHandle());

                // Obtain the capture client from the audio client
                _audioClient.GetService(new Guid(StringTable.GetText84()), out object captureClientObj);
                // The cast throws if the returned object does not support IAudioCaptureClient.
                _captureClient = (IAudioCaptureClient)captureClientObj;
            }
            finally
            {
                Marshal.FreeHGlobal(unmanagedActivateParams);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(unmanagedParams);
        }
    }

    public void StartRecording()
    {
        if (_isCapturing) return;
        _isCapturing = true;

        // Relies on the client created during construction; Dispose sets it to null.
        _audioClient!.Start();
        _captureThread = new Thread(CaptureThreadProc)
        {
            Priority = ThreadPriority.Highest
        };
        _captureThread.Start();
    }

    public void StopRecording()
    {
        if (!_isCapturing) return;
        _isCapturing = false;

        _audioClient!.Stop();

        // Signal the thread to wake so it can finish
        _eventWaiter?.Set();

        // Join the thread with a short timeout
        _captureThread?.Join(1000);

        // Fire RecordingStopped with no exception
        _recordingStopped?.Invoke(this, new StoppedEventArgs(null));
    }

    /// <summary>
    /// Capture loop pulls data from _captureClient, fires _dataAvailable with the captured buffer.
    /// </summary>
    private void CaptureThreadProc()
    {
        // Bytes per frame, for example 2 channels × (16 / 8) = 4 bytes, so a 480-frame packet
        // gives 1920 bytes.
        int frameSize = _waveFormat.Channels * (_waveFormat.BitsPerSample / 8);

        try
        {
            while (_isCapturing)
            {
                // The one-second timeout lets the loop recheck _isCapturing even when no event
                // arrives.
                bool signaled = _eventWaiter!.WaitOne(1000);
                if (signaled)
                {
                    // StopRecording sets the event after clearing the flag, so a wake-up can mean
                    // "stop" rather than "data ready".
                    if (!_isCapturing)
                        break;
                    ReadAllAvailableFrames(frameSize);
                }
            }
        }
        catch (Exception ex)
        {
            // Any error ends capture, and RecordingStopped is raised on the capture thread with
            // that exception.
            _isCapturing = false;
            _recordingStopped?.Invoke(this, new StoppedEventArgs(ex));
        }
    }

    private void ReadAllAvailableFrames(int frameSize)
    {
        _captureClient!.GetNextPacketSize(out int nextPacketFrames);
        // One auto-reset signal may cover several queued packets, so packets are read until the
        // reported size is zero.
        while (nextPacketFrames != 0)
        {
            _captureClient.GetBuffer(out nint ppData, out int numFramesToRead, out AudioClientBufferFlags flags, out long _, out long _);
            int totalBytes = numFramesToRead * frameSize;
            if (totalBytes > 0)
            {
                byte[] buffer = new byte[totalBytes];
                // A packet flagged silent is delivered as zeros, and its data pointer is not read.
                if ((flags & AudioClientBufferFlags.Silent) == AudioClientBufferFlags.Silent)
                {
                    Array.Clear(buffer, 0, totalBytes);
                }
                else
                {
                    Marshal.Copy(ppData, buffer, 0, totalBytes);
                }
                // A new array is made for each packet, so handlers may keep it.
                _dataAvailable?.Invoke(this, new WaveInEventArgs(buffer, totalBytes));
            }
            // Each GetBuffer is matched by ReleaseBuffer with the same frame count, even when no
            // bytes were delivered.
            _captureClient.ReleaseBuffer(numFramesToRead);
            _captureClient.GetNextPacketSize(out nextPacketFrames);
        }
    }

    public void Dispose()
    {
        // Stopping first ends the thread's wait on the event before it is disposed;
        // RecordingStopped is raised here only if capture was running.
        StopRecording();
        _eventWaiter?.Dispose();

        if (_captureClient != null)
        {
            Marshal.ReleaseComObject(_captureClient);
            _captureClient = null;
        }
        if (_audioClient != null)
        {
            Marshal.ReleaseComObject(_audioClient);
            _audioClient = null;
        }
    }

    /// <summary>
    /// Mirrors the native PROPVARIANT layout used with VT_BLOB: a type tag, three reserved shorts,
    /// then the blob size and data pointer from BlobData.
    /// </summary>
    private struct PropVariant
    {
        public short VarType;
        public short Reserved1;
        public short Reserved2;
        public short Reserved3;
        public BlobData Blob;
    }

    private struct BlobData
    {
        public uint Size;
        public nint Data;
    }
}
