// Stand-in for the maker's Nyquest.Audio.Encode library: the result of a voice encoding.
namespace Nyquest.Audio.Encode
{
    public enum EncodingResultCode
    {
        Success,
        NotAvailable
    }

    public class EncodingResult
    {
        public EncodingResult(EncodingResultCode code, int sizeInWord)
        {
            Code = code;
            SizeInWord = sizeInWord;
        }

        public EncodingResultCode Code { get; }

        /// <summary>
        /// The size of the encoded voice in words.
        /// </summary>
        public int SizeInWord { get; }
    }
}
