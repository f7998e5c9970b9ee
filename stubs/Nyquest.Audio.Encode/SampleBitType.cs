// Stand-in for the maker's Nyquest.Audio.Encode library: the sample size an encoder reads.
namespace Nyquest.Audio.Encode
{
    public enum SampleBitType
    {
        Bit16
    }
}
