// Stand-in for the maker's Nyquest.Audio.Core library: an audio source held as 16-bit samples.
using System;
using System.IO;

namespace Nyquest.Audio.Core
{
    public abstract class AbstractRawAudioSource : IAudioSource
    {
        protected AbstractRawAudioSource(AudioSourceFormat format, short[] sampleDatas)
        {
            SampleDatas = sampleDatas ?? new short[0];
            Format = format;
            Format.SampleCount = SampleDatas.Length;
        }

        public AudioSourceFormat Format { get; }

        /// <summary>
        /// The samples (channels interleaved).
        /// </summary>
        public short[] SampleDatas { get; }

        /// <summary>
        /// Writes the source as a 16-bit PCM wave file; false when it cannot be written.
        /// </summary>
        public bool ToWaveFile(string filePath)
        {
            try
            {
                RiffWave.Write(filePath, this, null);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The PCM encoding (System.Speech.AudioFormat.EncodingFormat.Pcm).
        /// </summary>
        internal const int PcmEncoding = 1;

        internal static AudioSourceFormat Pcm16Format(int sampleRate, int channelCount)
        {
            return new AudioSourceFormat(PcmEncoding, sampleRate, 16, channelCount, sampleRate * channelCount * 2, 2, channelCount * 2);
        }
    }
}
