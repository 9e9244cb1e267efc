// Stand-in for Photon Voice's Opus sampling rates (SamplingRate, POpusCodec.Enums), in Hz.
namespace POpusCodec.Enums
{
    public enum SamplingRate
    {
        Sampling16000 = 16000,
        Sampling24000 = 24000
    }
}
