// Stand-in for the maker's Nyquest.Core library: the rate or sampling factor of the voice encoders.
namespace Nyquest.Core
{
    public enum VoiceEncodingFactor
    {
        EncodingSamplePowerCount_6,
        G711_64000,
        G711_128000,
        G722_48000,
        G723_3200,
        SamplingTimeFactor,
        DoubleSamplingTimeFactor
    }
}
