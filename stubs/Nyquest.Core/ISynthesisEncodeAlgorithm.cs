// Stand-in for the maker's Nyquest.Core library: the encoding of a sub-patch's head and tail.
namespace Nyquest.Core
{
    public interface ISynthesisEncodeAlgorithm
    {
        VoiceEncodingAlgorithm Head { get; set; }

        VoiceEncodingAlgorithm Tail { get; set; }
    }
}
