/*
 * Defines a plain record for a time signature, and NoteSection, a span from Start to End whose
 * notes, pitch maps and loading totals are set through public properties. Duration is derived from
 * the span, and Dispose releases only some of the collections.
 */
using Nyquest.Audio.Midi;
using System;
using System.Collections.Generic;

namespace Q_Midi.Utility
{
    public class ChangeSignatureEvent
    {

        public int BeatPerMeasure { get; set; }

        public int TickPerBeat { get; set; }
    }

    public class NoteSection:IDisposable
    {
        /// <summary>
        /// Only these four collections are cleared and set to null. The keyed loading maps keep
        /// their contents, while the four nulled properties cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            CpuLoadings.Clear();
            CpuLoadings = null;
            GmNotePitches.Clear();
            GmNotePitches = null;
            PercussionNotePitches.Clear();
            PercussionNotePitches = null;
            MidNotes.Clear();
            MidNotes = null;
        }

        public Dictionary<string, double> CpuLoadings { get; set; } = new Dictionary<string, double>();

        public Dictionary<int,List<NoteOnEventInfo>> GmNotePitches { get; set; } = new Dictionary<int, List<NoteOnEventInfo>>();
        
        public List<int> PercussionNotePitches { get; set; } = new List<int>();

        public List<NoteInfo> MidNotes { get; set; } = new List<NoteInfo>();

        public Dictionary<int, double> GmShiftCpuLoadings { get; set; } = new Dictionary<int, double>();//通道/shift cpu loading

        public Dictionary<int, double> PercCpuLoadings { get; set; } = new Dictionary<int, double>();//通道/pitch/perc cpu loading

        public Dictionary<int, double> ShiftCpuLoadings { get; set; } = new Dictionary<int, double>();//通道/shift cpu loading

        public Dictionary<int, double> SysBaseLoadings { get; set; } = new Dictionary<int, double>();

        public Dictionary<int, double> TotalLoadings { get; set; } = new Dictionary<int, double>();//通道/pitch/gm+perc total loading

        public double Start { get; set; }
        public double End { get; set; }

        /// <summary>
        /// Computed on each read, so it follows later changes to Start or End; for example, Start
        /// 1.5 and End 4 give 2.5.
        /// </summary>
        public double Duration
        {
            get
            {
                return End - Start;
            }
        }

        public double CpuLoading { get; set; }



    }
}
