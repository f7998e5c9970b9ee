using System.Linq;
using NAudio.Midi;
using Nyquest.Audio.Midi;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Job 49: a track's key, volume and default patch settings, as the project service applies them when
    /// it saves a MIDI file (job 33), when it makes the file the build converts (job 52) and in the patch
    /// entries that Change Patch offers (job 50).
    /// </summary>
    [Collection("Model")]
    public class TrackSettingTests
    {
        /// <summary>
        /// A MIDI file of the project with the settings of its note track (track 1, after the tempo track).
        /// </summary>
        private static MidFile Song(string filePath, MidTrack track)
        {
            MidFile song = TestMidi.Song(filePath);
            song.MidiTracks.Add(track);
            return song;
        }

        [Fact]
        public void TransposedTrackKeepsEveryNoteMovedByItsKeyInTheFileTheBuildConverts()
        {
            using var folder = new TempFolder();
            string mid = TestMidi.Write(folder.Combine("Song.mid"), 1, 0, (60, 0, 480), (64, 480, 960));
            System.IO.Directory.CreateDirectory(folder.Combine("Temp"));

            var converted = (string)ServiceAccess.Call(new QMidiProjectService(), "GenerateConvertMidFile",
                Song(mid, new MidTrack { Number = 1, Key = 2 }), folder.Combine("Temp"));

            Assert.Equal(new[] { (62, 0L, 480), (66, 480L, 960) },
                new NormalMidiFile(converted).NoteOnEventsByTrack[1].Select(n => (n.NoteNumber, n.AbsoluteTime, n.NoteLength)));
        }

        [Fact]
        public void FadeKeepsItsShapeScaledToTheTrackVolumeWhenSaved()
        {
            using var folder = new TempFolder();
            string mid = TestMidi.AddVolumes(TestMidi.Write(folder.Combine("Song.mid"), 1, 0, (60, 0, 1920)), 1, (0, 100), (960, 50), (1440, 20));
            string saved = folder.Combine("Saved.mid");

            new QMidiProjectService().SaveMidFileAs(Song(mid, new MidTrack { Number = 1, Volume = 80 }), saved);

            Assert.Equal(new[] { (0L, 80), (960L, 40), (1440L, 16) }, new NAudio.Midi.MidiFile(saved, false).Events[1].OfType<ControlChangeEvent>()
                .Where(c => c.Controller == MidiController.MainVolume).Select(c => (c.AbsoluteTime, c.ControllerValue)));
        }

        [Fact]
        public void ChannelsListTheirPatchesAgainAfterATrackPatchIsSetOrCleared()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            MidFile song = TestMidi.Song(TestMidi.Write(folder.Combine("MIDI", "song.mid"), 3, 40, (60, 0, 480)));
            project.MidFiles.Add(song);
            QMidiProjectService service = ServiceAccess.WithProject(project);

            service.EditMidFileTrackPatch(song, 1, 20);
            MidChannel channel = Assert.Single(song.MidiChannels);
            Assert.Equal(new[] { 20 }, channel.MidPatchChanges.Select(c => c.OriginalPatch));

            service.ClearMidFileTrackPatch(song, 1);
            Assert.Equal(new[] { 40 }, channel.MidPatchChanges.Select(c => c.OriginalPatch));
        }
    }
}
