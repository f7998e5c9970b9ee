// Stand-in for the maker's Nyquest.Audio.Encode library: the chips' voice encoders, which are not rebuilt.
namespace Nyquest.Audio.Encode
{
    public static class VoiceEncodeManager
    {
        /// <summary>
        /// No encoder is at hand: nothing is encoded and the result says so.
        /// </summary>
        public static EncodingResult Encode(IEncodingConfigure configure)
        {
            return new EncodingResult(EncodingResultCode.NotAvailable, 0);
        }
    }
}
