using System.Collections.Generic;
using System.IO;
using System.Linq;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Q_Midi.Utility;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Service;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Job 47 (simulation to .wav, preview): the samples a subpatch sounds, its head and repeated loop
    /// under its envelope, as the simulation workers build them.
    /// </summary>
    public class SimulationTests
    {
        [Fact]
        public void Ny6NoteSoundsItsEncodedHeadThenItsEncodedLoopToTheNoteLength()
        {
            using var folder = new TempFolder();
            List<int> samples = Enumerable.Range(1, 10).Select(i => i * 100).ToList();

            // as the NY6 simulation worker renders a note of a Head+Tail section with PCM head and tail
            var rendered = (List<int>)ServiceAccess.Call(new QMidiProjectService(), "GetNy6SynWavSamples", samples, 8000, "piano.wav",
                new Range(5, 9), SynthesizeMode.HeadAndTail, new Ny6EncodeAlgorithm(), 17L, folder.Path);

            Assert.Equal(new[] { 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000, 600, 700, 800, 900, 1000, 600, 700 }, rendered);
            Assert.Empty(Directory.GetFiles(folder.Path));
        }

        [Fact]
        public void Ny6NoteOfAHeadOnlySectionOfAnAddedIdbSounds()
        {
            using var folder = new TempFolder();
            IdbModel ny5 = Melody.IdbTests.AddLeadAndKick(new IdbModel());
            // the timbre's sub-patch keeps its head only
            ((SubPatchModel)ny5.Timbres[0].SubPatchList[0]).Children.RemoveAt(1);
            new IdbService().SaveIdbFile((ok, message) => { }, 0, ny5, folder.Combine("Bank.idb"));
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny6DemoSetting(), out _);

            // the add-IDB worker's conversion of an .idb (its DoWork needs UiService), then the bank as read back
            service.ConvertIdbFileToIdb3File(folder.Combine("Bank.idb"), folder.Combine("Bank.idb3"));
            PitchSection section = Assert.Single(service.OpenNewIdbFile(folder.Combine("Bank.idb3")).Instruments.Single(i => i.Number == 5).PitchSections);

            // a note of the section as the NY6 simulation worker renders it
            List<int> source = WavUtility.GenerateSamplesWithAmplitudeNodes(service.OpenWavFile(section.SourceFile.FilePath).Samples, section.OriginalAmplitudeNodes);
            var rendered = (List<int>)ServiceAccess.Call(service, "GetNy6SynWavSamples", source, section.SourceFile.SampleRate, section.SourceFile.FilePath,
                section.LoopRange, section.Mode, section.Ny6EncodeAlgorithm, 8000L, folder.Combine("Simulation"));
            Assert.Equal(SynthesizeMode.HeadOnly, section.Mode);
            Assert.Contains(WavUtility.GenerateSamplesWithAmplitudeNodes(rendered, section.SynthesizeAmplitudeNodes), sample => sample != 0);
        }

        [Fact]
        public void HeadAndTailSectionWithAOneSampleLoopRepeatsThatSampleToTheNoteLength()
        {
            List<int> samples = Enumerable.Range(1, 10).Select(i => i * 100).ToList();

            List<int> rendered = WavUtility.GenerateSamplesBySynthesizeSettings(samples, new Range(4, 4), SynthesizeMode.HeadAndTail, null, 8);

            Assert.Equal(new[] { 100, 200, 300, 400, 500, 500, 500, 500 }, rendered);
        }
    }
}
