// Stand-in for the maker's Nyquest.Audio.Core library: a wave file's samples, loop and unity note.
using Nyquest.Audio.Wave;

namespace Nyquest.Audio.Core
{
    public class WavFile : AbstractRawAudioSource
    {
        /// <summary>
        /// A mono 16-bit source of the given samples.
        /// </summary>
        public WavFile(int sampleRate, short[] sampleDatas, WaveCuePoint[] cuePoints = null)
            : this(Pcm16Format(sampleRate, 1), sampleDatas, 60, -1, -1)
        {
        }

        internal WavFile(AudioSourceFormat format, short[] sampleDatas, int midiUnityNote, int loopStart, int loopEnd)
            : base(format, sampleDatas)
        {
            MidiUnityNote = midiUnityNote;
            LoopStart = loopStart;
            LoopEnd = loopEnd;
        }

        /// <summary>
        /// The note the samples sound at (the sampler chunk's unity note; 60 where the file has none).
        /// </summary>
        public int MidiUnityNote { get; }

        public bool HasLoopSection
        {
            get { return LoopStart >= 0 && LoopEnd >= 0; }
        }

        /// <summary>
        /// The first sample of the file's first loop; -1 without one.
        /// </summary>
        public int LoopStart { get; }

        /// <summary>
        /// The last sample of the file's first loop; -1 without one.
        /// </summary>
        public int LoopEnd { get; }
    }
}
