// Stand-in for the maker's Nyquest.Md2FileConverter.SoundFile library: the settings and samples of a patch.
using System.Collections.Generic;
using System.Drawing;

namespace Nyquest.Md2FileConverter.SoundFile
{
    public class PatchData
    {
        /// <summary>
        /// 0: tail, 1: head, 2: head and tail.
        /// </summary>
        public int Mode { get; set; }

        public int MaxPitch { get; set; }

        public int MinPitch { get; set; }

        public int BasePitch { get; set; }

        public int BitPerSample { get; set; }

        public int SampleRate { get; set; }

        public int Interval { get; set; }

        public int Step { get; set; }

        public int Tempo { get; set; }

        public int Factor { get; set; }

        public int RomSize { get; set; }

        /// <summary>
        /// The envelope points (time, level).
        /// </summary>
        public List<PointF> EnvList { get; set; } = new List<PointF>();

        /// <summary>
        /// The 16-bit samples as bytes.
        /// </summary>
        public List<byte> WaveInfo { get; set; } = new List<byte>();
    }
}
