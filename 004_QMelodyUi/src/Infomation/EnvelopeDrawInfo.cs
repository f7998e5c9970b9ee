/*
 * Carries the inputs for drawing an envelope over a waveform: a start and end range, raw samples
 * and their plotted points, envelope points in data and display form, the panel size and the
 * synthesis mode.
 */
using System.Collections.Generic;
using System.Windows;
using QMelody.Ui.Enum;

namespace QMelody.Ui.Infomation
{
    internal class EnvelopeDrawInfo
    {
        public int Start { get; set; }

        public int End { get; set; }

        public List<Point> WaveDrawDataList { get; set; }

        public List<short> WaveSampleData { get; set; }

        public int HeadWaveCount { get; set; }

        public List<Point> EnvelopePointData { get; set; }

        public List<Point> EnvelopeDisplayPointData { get; set; }

        public Size PanelSize { get; set; }

        public SynthesizedMode Mode { get; set; }
    }
}
