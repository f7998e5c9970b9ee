using System.Collections.ObjectModel;
using Nyquest.Audio.Midi;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Job 50: the channels of a MIDI in the project and the patches they use, the entries whose patch
    /// ChangePatch changes (MidFile holds a WPF colour and cannot load here, so the step that OpenMidi and
    /// the project's open run on its MidiChannels is called).
    /// </summary>
    [Collection("Model")]
    public class MidiTests
    {
        [Fact]
        public void MidiChannelsListThePatchesTheirNotesUseAndKeepAChangedOneWhenTheProjectOpens()
        {
            using var folder = new TempFolder();
            var midi = new NormalMidiFile(TestMidi.Write(folder.Combine("song.mid"), 3, 40, (60, 0, 480), (62, 480, 480)));
            var service = new QMidiProjectService();
            var channels = new ObservableCollection<MidChannel>();

            ServiceAccess.Call(service, "AddMidPatchChanges", midi, channels);

            MidChannel channel = Assert.Single(channels);
            MidPatchChange patch = Assert.Single(channel.MidPatchChanges);
            Assert.Equal((3, false, 40, -1), (channel.Number, patch.IsPercussion, patch.OriginalPatch, patch.NewPatch));

            patch.NewPatch = 41;
            ServiceAccess.Call(service, "AddMidPatchChanges", midi, channels);

            Assert.Equal(41, Assert.Single(Assert.Single(channels).MidPatchChanges).NewPatch);
        }
    }
}
