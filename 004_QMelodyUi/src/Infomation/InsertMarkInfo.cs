/*
 * Bundles what is needed to insert a mark: the target MIDI and track models, the mark's kind,
 * method and notation, its absolute time, color, output pin and IC series. Pitch and Number are
 * used only by the mark types named in their comments.
 */
using System.Windows.Media;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.Track;

namespace QMelody.Ui.Infomation
{
    internal class InsertMarkInfo
    {
        public MidiModel MidiModel { get; set; }

        public TrackItemModel TrackModel { get; set; }

        public MarkMethodType Method { get; set; }

        public NotationType NotationType { get; set; }

        public MarkType MarkType { get; set; }

        public long AbsoluteTime { get; set; }

        /// <summary>pitchの時とjumpの時に使用する</summary>
        public string Pitch { get; set; }
        public int PitchIndex { get; set; }

        /// <summary>loopだけ</summary>
        public int Number { get; set; }

        public Brush Color { get; set; }

        public int OutputPin { get; set; }

        public IcSeries IcSeries { get; set; }
    }
}
