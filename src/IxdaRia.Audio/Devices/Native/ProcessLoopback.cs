/*
 * Declares the interop surface for activating a WASAPI audio client that captures audio from one
 * process tree. It holds constants and enums for the activation type and loopback mode, two
 * sequential structs that make up the activation parameters, two COM interfaces for the
 * asynchronous callback, and the Mmdevapi.dll entry point. A caller fills
 * AUDIOCLIENT_ACTIVATION_PARAMS and passes it in unmanaged memory as activationParams. It then
 * calls ActivateAudioInterfaceAsync with VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK, IID_IAudioClient
 * and a completion handler, and reads the outcome inside ActivateCompleted through
 * GetActivateResult.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IxdaRia.Audio.Devices.Native;

/// <summary>
/// Win32 Virtual Audio Driver (VAD) bindings for WASAPI Process Loopback (Windows 10 2004+).
/// </summary>
public static class ProcessLoopback
{
    public const int AUDIOCLIENT_ACTIVATION_TYPE_DEFAULT = 0;
    /// <summary>
    /// The enums below reuse these constants, so the integer and enum forms always carry the same
    /// values.
    /// </summary>
    public const int AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;

    public const int PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;
    public const int PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1;

    public enum AUDIOCLIENT_ACTIVATION_TYPE
    {
        DEFAULT = AUDIOCLIENT_ACTIVATION_TYPE_DEFAULT,
        PROCESS_LOOPBACK = AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
    }

    /// <summary>
    /// INCLUDE captures only the target process and its children; EXCLUDE captures everything
    /// except that tree.
    /// </summary>
    public enum PROCESS_LOOPBACK_MODE
    {
        INCLUDE_TARGET_PROCESS_TREE = PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE,
        EXCLUDE_TARGET_PROCESS_TREE = PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE
    }

    public const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = "VAD\\Process_Loopback";

    /// <summary>
    /// Sequential layout keeps the native field order: a 4-byte enum, then the nested struct
    /// holding a uint and a 4-byte enum, 12 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AUDIOCLIENT_ACTIVATION_PARAMS
    {
        public AUDIOCLIENT_ACTIVATION_TYPE ActivationType;
        public PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_LOOPBACK_PARAMS
    {
        public uint TargetProcessId;
        public PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(
            [Out] out int activateResult,
            [Out, MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    /// <summary>
    /// With PreserveSig false, a failing HRESULT is thrown as an exception. Success only means
    /// activation started, and the result arrives later on the completion handler.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
    public static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Passed as riid, so activatedInterface from GetActivateResult is an IAudioClient when
    /// activateResult reports success.
    /// </summary>
    public static Guid IID_IAudioClient = new Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");
}
