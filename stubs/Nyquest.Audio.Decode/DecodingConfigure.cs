// Stand-in for the maker's Nyquest.Audio.Decode library: the encoded voice file to decode.
namespace Nyquest.Audio.Decode
{
    public class DecodingConfigure
    {
        public DecodingConfigure(string encodedFilePath)
        {
            EncodedFilePath = encodedFilePath;
        }

        internal string EncodedFilePath { get; }
    }
}
