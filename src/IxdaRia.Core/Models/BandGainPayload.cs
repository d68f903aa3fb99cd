/*
 * Payload setting one equalizer band's gain, addressed by index.
 */
namespace IxdaRia.Core.Models;

public class BandGainPayload
{
    public int BandIndex { get; set; }
    public float GainDb { get; set; }
}
