using IxdaRia.Core.Models;
using NAudio.CoreAudioApi;
using System.Diagnostics;

namespace IxdaRia.Audio.Devices;

/// <summary>
/// Lists the programs that play audio on the default playback device.
/// </summary>
public class ApplicationAudioSessionManager
{
    public List<AudioSessionInfo> GetActiveAudioSessions()
    {
        using var enumerator = new MMDeviceEnumerator();
        var sessionManager = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager;
        sessionManager.RefreshSessions();

        var sessions = new List<AudioSessionInfo>();
        for (int i = 0; i < sessionManager.Sessions.Count; i++)
        {
            uint pid = sessionManager.Sessions[i].GetProcessID;
            if (pid == 0) continue; // system sounds
            try
            {
                // The same name AudioPipeline gives the process's pipeline: settings are keyed by it.
                sessions.Add(new AudioSessionInfo { ProcessId = pid, ProcessName = Process.GetProcessById((int)pid).ProcessName });
            }
            catch (ArgumentException)
            {
                // The process has exited since the session was listed.
            }
        }
        return sessions;
    }
}
