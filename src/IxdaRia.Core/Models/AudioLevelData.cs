/*
 * Snapshot of meter readings for one process: peak and RMS levels per channel, spectrum, latency,
 * CPU use and clipping.
 */
namespace IxdaRia.Core.Models;

public class AudioLevelData
{
    public uint ProcessId { get; set; }
    public float PeakLeft { get; set; }
    public float PeakRight { get; set; }
    public float RmsLeft { get; set; }
    public float RmsRight { get; set; }
    public float PeakDb { get; set; }
    public float RmsDb { get; set; }
    /// <summary>
    /// Null when no spectrum was captured.
    /// </summary>
    public float[]? SpectrumData { get; set; }
    public int SampleRate { get; set; } = 48000;
    public bool IsActive { get; set; }
    public double LatencyMs { get; set; }
    public double CpuUsagePercent { get; set; }
    public bool ClippingDetected { get; set; }
}
