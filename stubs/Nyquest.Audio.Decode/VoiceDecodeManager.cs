// Stand-in for the maker's Nyquest.Audio.Decode library: the chips' voice decoders, which are not rebuilt.
using System;
using System.IO;

namespace Nyquest.Audio.Decode
{
    public static class VoiceDecodeManager
    {
        /// <summary>
        /// Reads back the samples of a voice that VoiceEncodeManager encoded (16-bit, little-endian); a missing
        /// file gives no samples and says it failed.
        /// </summary>
        public static IDecodingResult Decode(DecodingConfigure configure)
        {
            if (!File.Exists(configure.EncodedFilePath))
            {
                return new DecodingResult(false, new short[0]);
            }
            byte[] data = File.ReadAllBytes(configure.EncodedFilePath);
            short[] samples = new short[data.Length / 2];
            Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
            return new DecodingResult(true, samples);
        }

        private class DecodingResult : IDecodingResult
        {
            public DecodingResult(bool success, short[] sampleDatas)
            {
                Success = success;
                SampleDatas = sampleDatas;
            }

            public bool Success { get; }

            public short[] SampleDatas { get; }
        }
    }
}
