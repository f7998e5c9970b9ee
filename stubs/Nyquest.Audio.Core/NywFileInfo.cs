// Stand-in for the maker's Nyquest.Audio.Core library: the patch settings that a .nyw audio patch carries.
using System.Collections.Generic;
using System.Drawing;

namespace Nyquest.Audio.Core
{
    public class NywFileInfo
    {
        public int BasePitch { get; set; }

        public int MaxPitch { get; set; }

        public int MinPitch { get; set; }

        public int Facotr { get; set; }

        public int Tempo { get; set; }

        public int Step { get; set; }

        public int Interval { get; set; }

        /// <summary>
        /// The envelope points (time, level).
        /// </summary>
        public List<PointF> Envelope { get; set; } = new List<PointF>();
    }
}
