// Stand-in for Windows Core Audio (NAudio.Wasapi): an endpoint's audio sessions are the running
// processes whose names the endpoints file lists for it, one session per process, with its real id.
using System.Diagnostics;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

public class AudioSessionManager
{
    private readonly string[] _processNames;

    public delegate void SessionCreatedDelegate(object sender, IAudioSessionControl newSession);

#pragma warning disable CS0067 // sessions are found by RefreshSessions; the stand-in announces none
    public event SessionCreatedDelegate? OnSessionCreated;
#pragma warning restore CS0067

    internal AudioSessionManager(string[] processNames)
    {
        _processNames = processNames;
        RefreshSessions();
    }

    public SessionCollection Sessions { get; private set; } = new([]);

    /// <summary>
    /// A listed process that is running has a session here even if it has never opened audio,
    /// unlike Windows.
    /// </summary>
    public void RefreshSessions() => Sessions = new SessionCollection(_processNames
        .SelectMany(Process.GetProcessesByName)
        .Select(p => new AudioSessionControl(new ProcessSession((uint)p.Id)))
        .ToList());
}

internal sealed class ProcessSession(uint processId) : IAudioSessionControl
{
    public uint ProcessId => processId;
}

public class SessionCollection(List<AudioSessionControl> sessions)
{
    public int Count => sessions.Count;

    public AudioSessionControl this[int index] => sessions[index];
}

public class AudioSessionControl(IAudioSessionControl audioSessionControl) : IDisposable
{
    public uint GetProcessID => ((ProcessSession)audioSessionControl).ProcessId;

    public void Dispose() { }
}
