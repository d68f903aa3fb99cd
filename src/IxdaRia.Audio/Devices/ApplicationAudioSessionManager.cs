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
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessionManager = device.AudioSessionManager;
        sessionManager.RefreshSessions();

        var sessions = new List<AudioSessionInfo>();
        for (int i = 0; i < sessionManager.Sessions.Count; i++)
        {
            using var session = sessionManager.Sessions[i];
            uint pid = session.GetProcessID;
            if (pid == 0) continue; // system sounds
            try
            {
                // The same name AudioPipeline gives the process's pipeline: settings are keyed by it.
                using var process = Process.GetProcessById((int)pid);
                sessions.Add(new AudioSessionInfo { ProcessId = pid, ProcessName = process.ProcessName });
            }
            catch (ArgumentException)
            {
                // The process has exited since the session was listed.
            }
        }
        return sessions;
    }
}
