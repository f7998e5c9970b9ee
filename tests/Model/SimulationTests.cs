using System.Collections.Generic;
using System.IO;
using System.Linq;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Q_Midi.Utility;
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
    }
}
