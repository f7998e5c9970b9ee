/*
 * Holds one note's start and end together with per-key loading maps; the constructor sets only the
 * time span, and every other value is set later through the properties.
 */
using System.Collections.Generic;

namespace Q_Midi.Utility
{
    public class NoteInfo
    {

        public NoteInfo(double start,double end)
        {

                Start = start;
                End = end;

        }

        public Dictionary<int, double> ShiftCpuLoadings { get; set; } = new Dictionary<int, double>();//通道/shift cpu loading

        public Dictionary<int, double> SysBaseLoadings { get; set; } = new Dictionary<int, double>();

        public int NoteNumber { get; set; }

        public int Channel { get; set; }

        public double Start { get; set; }
        public double End { get; set; }
        public double CpuLoading { get; set; }
    }
}
