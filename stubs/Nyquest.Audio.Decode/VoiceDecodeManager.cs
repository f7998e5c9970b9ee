// Stand-in for the maker's Nyquest.Audio.Decode library: the chips' voice decoders, which are not rebuilt.
namespace Nyquest.Audio.Decode
{
    public static class VoiceDecodeManager
    {
        /// <summary>
        /// No decoder is at hand: the result has no samples and says it failed.
        /// </summary>
        public static IDecodingResult Decode(DecodingConfigure configure)
        {
            return new FailedDecodingResult();
        }

        private class FailedDecodingResult : IDecodingResult
        {
            public bool Success
            {
                get { return false; }
            }

            public short[] SampleDatas
            {
                get { return new short[0]; }
            }
        }
    }
}
