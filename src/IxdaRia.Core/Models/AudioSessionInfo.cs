/*
 * Identifies one audio session by owning process id, process name and session identifier.
 */
namespace IxdaRia.Core.Models;

public class AudioSessionInfo
{
    public uint ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public string SessionIdentifier { get; set; } = string.Empty;
}
