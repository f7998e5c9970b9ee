using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Job 50: the channels of a MIDI in the project and the patches they use, the entries whose patch
    /// ChangePatch changes. Adding a MIDI and opening a project make each MidFile by its constructor, whose
    /// marker collection holds a WPF colour that Mono cannot load, so the MIDI goes in as the project's file
    /// watcher reloads it (ReloadMidFile), which lists its channels and patches as they do.
    /// </summary>
    [Collection("Model")]
    public class MidiTests
    {
        [Fact]
        public void MidiChannelsListThePatchesTheirNotesUse()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            MidFile song = TestMidi.Song(TestMidi.Write(folder.Combine("MIDI", "song.mid"), 3, 40, (60, 0, 480), (62, 480, 480)));
            project.MidFiles.Add(song);
            QMidiProjectService service = ServiceAccess.WithProject(project);

            service.ReloadMidFile(song);

            MidChannel channel = Assert.Single(song.MidiChannels);
            MidPatchChange patch = Assert.Single(channel.MidPatchChanges);
            Assert.Equal((3, false, 40, -1), (channel.Number, patch.IsPercussion, patch.OriginalPatch, patch.NewPatch));
        }

        [Fact]
        public void ChangedPatchIsTheOneTheBuildsCopyPlays()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            MidFile song = TestMidi.Song(TestMidi.Write(folder.Combine("MIDI", "song.mid"), 3, 40, (60, 0, 480)));
            project.MidFiles.Add(song);
            QMidiProjectService service = ServiceAccess.WithProject(project);
            service.ReloadMidFile(song);

            service.ChangePatch(song, 3, false, 40, 20);

            Assert.Equal(20, Assert.Single(Assert.Single(song.MidiChannels).MidPatchChanges).NewPatch);
            Assert.True(project.IsDirty);
        }
    }
}
