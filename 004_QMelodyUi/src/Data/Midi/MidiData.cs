/*
 * Describes one MIDI file in the song list. Its FilePath and OutputChannelCount feed the NY5BC
 * demo script's listing line and channel table.
 */
using System;
using System.Collections.Generic;
using QMelody.Ui.Data.Track;

namespace QMelody.Ui.Data.Midi
{
    public class MidiData
    {
        public String FileName { get; set; }
        public String FilePath { get; set; }
        public Boolean IsInstMessage { get; set; }
        public Boolean IsTempoMessage { get; set; }
        public Int32 OutputChannelCount { get; set; }
        public List<ITrackConfigData> TrackDataList { get; set; }
        public Boolean IsSelected { get; set; }
    }
}
