/*
 * Carries one project's settings between MpjFile's reader and writer: the chip series, the
 * project-level Data fields and the per-song MIDI settings.
 */
using System.Collections.Generic;
using QMelody.Ui.Enum;

namespace QMelody.Ui.File.MpjProject
{
    public class MpjFileInfo : IFileInfo
    {
        public string FilePath { get; set; } = string.Empty;

        public QMelody.Ui.Enum.IcSeries IcSeries { get; set; }
        public string InstrumentFilePath { get; set; }
        public TimeBaseType TimeBase { get; set; }
        public NoteArrangements NoteArrangements { get; set; }
        /// <summary>
        /// For Ny5B5C this is read from Data field 5 and is never above 4; Ny5A and Ny2 projects
        /// get 2.
        /// </summary>
        public int OutputChannel { get; set; }
        public bool IsAdDelay { get; set; }
        public bool IsInstMessage { get; set; }
        public bool IsTempoMessage { get; set; }
        public bool IsMainTrack { get; set; }
        public int SelectMainTrack { get; set; }

        public List<MpjMidiSetting> MidiList { get; set; } = new List<MpjMidiSetting>();
    }
}
