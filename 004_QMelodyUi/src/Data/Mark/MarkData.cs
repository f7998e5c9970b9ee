/*
 * Describes a mark placed at an absolute time on a track, with its type, color, number and output
 * pin.
 */
using System.Drawing;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Data.Mark
{
    public class MarkData
    {
        public MarkType MarkType { get; set; }
        public long AbsoluteTime { get; set; }
        public Color Color { get; set; }
        public int TrackIndex { get; set; }
        public int Number { get; set; }
        public int OutputPin { get; set; }
    }
}
