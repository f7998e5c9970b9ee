// Stand-in for the maker's Nyquest.Audio.Core library: the format of an audio source.
using System.Speech.AudioFormat;

namespace Nyquest.Audio.Core
{
    /// <summary>
    /// The wave format of an audio source, with its number of samples. It converts to the
    /// System.Speech format description; it does not hold one, so it loads where System.Speech is missing.
    /// </summary>
    public class AudioSourceFormat
    {
        private readonly int _encoding;

        /// <param name="sourceCount">bytes that one source sample takes</param>
        public AudioSourceFormat(EncodingFormat encoding, int samplesPerSecond, int bitsPerSample, int channelCount,
            int averageBytesPerSecond, int sourceCount, int blockAlign)
            : this((int)encoding, samplesPerSecond, bitsPerSample, channelCount, averageBytesPerSecond, sourceCount, blockAlign)
        {
        }

        internal AudioSourceFormat(int encoding, int samplesPerSecond, int bitsPerSample, int channelCount,
            int averageBytesPerSecond, int sourceCount, int blockAlign)
        {
            _encoding = encoding;
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = bitsPerSample;
            ChannelCount = channelCount;
            AverageBytesPerSecond = averageBytesPerSecond;
            BlockAlign = blockAlign;
        }

        public int SamplesPerSecond { get; }

        public int BitsPerSample { get; }

        public int ChannelCount { get; }

        public int AverageBytesPerSecond { get; }

        public int BlockAlign { get; }

        /// <summary>
        /// The number of 16-bit samples of the source.
        /// </summary>
        public int SampleCount { get; internal set; }

        public static explicit operator SpeechAudioFormatInfo(AudioSourceFormat format)
        {
            return new SpeechAudioFormatInfo((EncodingFormat)format._encoding, format.SamplesPerSecond, format.BitsPerSample,
                format.ChannelCount, format.AverageBytesPerSecond, format.BlockAlign, null);
        }
    }
}
