// Stand-in for the maker's Nyquest.Audio.Decode library: the result of decoding a voice.
namespace Nyquest.Audio.Decode
{
    public interface IDecodingResult
    {
        bool Success { get; }

        short[] SampleDatas { get; }
    }
}
