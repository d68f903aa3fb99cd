namespace IxdaRia.Core.Constants;

public static class ProcessState
{
    /// <summary>Key of the global (all programs) entry in ProcessPresets and ProcessLiveStates.</summary>
    public const string DefaultKey = "Global";
}
