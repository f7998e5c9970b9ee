// Stand-in for the maker's Nyquest.Audio.Core library: a .nyw audio patch (wave samples with patch settings).
using Nyquest.Audio.Wave;

namespace Nyquest.Audio.Core
{
    /// <summary>
    /// An audio patch: written by AudioManager.Write as a wave file with one more chunk that holds the
    /// patch settings, and read back by AudioManager.Read.
    /// </summary>
    public class NywFile : AbstractRawAudioSource
    {
        public NywFile(AudioSourceFormat format, short[] sampleDatas, NywFileInfo info, WaveCuePoint[] cuePoints)
            : base(format, sampleDatas)
        {
            Info = info ?? new NywFileInfo();
        }

        public NywFileInfo Info { get; }

        internal void Write(string filePath)
        {
            RiffWave.Write(filePath, this, Info);
        }
    }
}
