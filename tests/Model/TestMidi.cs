using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using NAudio.Midi;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Writes a one-track Standard MIDI File (480 ticks a quarter, 120 bpm) whose notes all play one
    /// program on one channel.
    /// </summary>
    internal static class TestMidi
    {
        public static string Write(string path, int channel, int program, params (int note, long start, int length)[] notes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var events = new MidiEventCollection(1, 480);
            events.AddTrack();
            events.AddEvent(new TempoEvent(500000, 0), 0);
            events.AddEvent(new PatchChangeEvent(0, channel, program), 0);
            long end = 0;
            foreach (var (note, start, length) in notes)
            {
                var on = new NoteOnEvent(start, channel, note, 100, length);
                events.AddEvent(on, 0);
                events.AddEvent(on.OffEvent, 0);
                end = System.Math.Max(end, start + length);
            }
            events.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, end), 0);
            events.PrepareForExport();
            NAudio.Midi.MidiFile.Export(path, events);
            return path;
        }

        /// <summary>
        /// A MIDI file of the project, selected or not, read where the file exists. MidFile's constructor
        /// makes its marker collection, whose item type holds a WPF Color that Mono cannot load, so the
        /// file is made without its constructor.
        /// </summary>
        public static MidFile Song(string path, bool selected = true)
        {
            var song = (MidFile)FormatterServices.GetUninitializedObject(typeof(MidFile));
            song.FileName = Path.GetFileName(path);
            song.FilePath = path;
            song.IsSelected = selected;
            song.MidiTracks = new ObservableCollection<MidTrack>();
            song.MidiChannels = new ObservableCollection<MidChannel>();
            song.CpuLoadings = new Dictionary<int, List<INode>>();
            song.InstrumentInformations = new ObservableCollection<InstrumentInformation>();
            if (File.Exists(path))
            {
                song.MidiDataBase = new Nyquest.Audio.Midi.NormalMidiFile(path);
            }
            return song;
        }

        /// <summary>
        /// Adds main-volume changes on the channel to the file's track, as a fade drawn in a sequencer.
        /// </summary>
        public static string AddVolumes(string path, int channel, params (long tick, int value)[] volumes)
        {
            var file = new NAudio.Midi.MidiFile(path, false);
            foreach (var (tick, value) in volumes)
            {
                file.Events.AddEvent(new ControlChangeEvent(tick, channel, MidiController.MainVolume, value), 0);
            }
            file.Events.PrepareForExport();
            NAudio.Midi.MidiFile.Export(path, file.Events);
            return path;
        }
    }
}
