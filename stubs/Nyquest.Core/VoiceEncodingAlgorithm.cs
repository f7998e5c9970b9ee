// Stand-in for the maker's Nyquest.Core library: the voice encoding algorithms of the chips.
namespace Nyquest.Core
{
    public enum VoiceEncodingAlgorithm
    {
        PCM,
        PCM8,
        ADPCM,
        ADPCM5,
        MuLaw,
        Hq_4T5B
    }
}
