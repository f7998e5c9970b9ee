// Stand-in for the maker's Nyquest.Audio.Encode library: the chips' voice encoders, which are not rebuilt.
using System.IO;
using Nyquest.Audio.Core;

namespace Nyquest.Audio.Encode
{
    public static class VoiceEncodeManager
    {
        /// <summary>
        /// Encodes a wave in this stand-in's plain form, its 16-bit samples as they are (little-endian), into
        /// the provider's file named after the wave with the chip's extension (.v6x, .v7x, .vnx); without a
        /// provider the voice is only measured. The size is a word a sample; an unreadable wave is not encoded.
        /// </summary>
        public static EncodingResult Encode(IEncodingConfigure configure)
        {
            VoiceSource voice = ((IVoiceEncoding)configure).Voice;
            AudioSourceResult source = AudioManager.Read(voice.SourceFilePath, new AudioReadConfigure());
            if (!source.IsReadOk)
            {
                return new EncodingResult(EncodingResultCode.NotAvailable, 0);
            }
            short[] samples = ((AbstractRawAudioSource)source.AudioSource).SampleDatas;
            if (voice.OutputStreamProvider != null)
            {
                using (BinaryWriter writer = new BinaryWriter(voice.OutputStreamProvider.CreateStream(
                    Path.GetFileNameWithoutExtension(voice.SourceFilePath) + voice.Extension)))
                {
                    foreach (short sample in samples)
                    {
                        writer.Write(sample);
                    }
                }
            }
            return new EncodingResult(EncodingResultCode.Success, samples.Length);
        }
    }
}
