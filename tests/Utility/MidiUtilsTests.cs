namespace Q_Midi.Tests.Utility
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using QMelody.Ui.Enum;
    using QMelody.Ui.Utils;
    using Xunit;

    /// <summary>
    /// The QMelody.Ui rules that the mark and patch jobs rest on (MidiUtils): key and patch names
    /// (mark editor piano, build information, instrument reference, new IDB), the pitch-range bar
    /// over the piano (PitchRangeDependency), the tail and head-and-tail waves that the patch editor
    /// draws and the piano plays (jobs 76 and 78) and the envelope resampled on a step change.
    /// </summary>
    public class MidiUtilsTests
    {
        [Fact]
        public void KeysAreNamedFromCMinusOneAndPatchesByTheirGeneralMidiNumber()
        {
            Assert.Equal(new[] { "C-1", "B-1", "C4", "C#4", "A4", "G9" }, new[] { 0, 11, 60, 61, 69, 127 }.Select(MidiUtils.GetMusicAlphabet));
            Assert.Equal("Violin", MidiUtils.GetIdbPatchName(PatchType.Timbre, 40));
            Assert.Equal("Acoustic Snare", MidiUtils.GetIdbPatchName(PatchType.Percussion, 38));
            Assert.Equal("Open Triangle", MidiUtils.GetIdbPatchName(PatchType.Percussion, 81));
            Assert.Equal(string.Empty, MidiUtils.GetIdbPatchName(PatchType.Percussion, 34));
            Assert.Equal(string.Empty, MidiUtils.GetIdbPatchName(PatchType.Percussion, 82));
        }

        [Fact]
        public void PitchRangeBarRunsFromTheLowestKeysLeftEdgeToTheHighestKeysRightEdge()
        {
            // white keys 20 wide, black keys 10 wide and centred on the line between two white keys
            Assert.Equal(700, MidiUtils.GetPitchPoint(20, 60, 12, -MidiUtils.GetPitchOffset(20, 10, 60)));
            Assert.Equal(715, MidiUtils.GetPitchPoint(20, 61, 12, -MidiUtils.GetPitchOffset(20, 10, 61)));
            Assert.Equal(20, MidiUtils.GetPitchLength(20, 10, 60, 60, 12));
            Assert.Equal(10, MidiUtils.GetPitchLength(20, 10, 61, 61, 12));
            Assert.Equal(60, MidiUtils.GetPitchLength(20, 10, 60, 64, 12));
            Assert.Equal(70, MidiUtils.GetPitchLength(20, 10, 61, 66, 12));
        }

        [Fact]
        public void TailRepeatsItsSamplesToTheEnvelopeEndUnderTheEnvelopeAndFollowsTheHead()
        {
            // one sample a millisecond; the envelope holds full level for 4 ms and falls to 0 at 8 ms
            var tail = new List<short> { 100, -100, 50, 0 };
            var envelope = new List<Point> { new Point(0, 255), new Point(4, 255), new Point(8, 0) };
            var expected = new short[] { 100, -100, 50, 0, 100, -75, 25, 0 };

            Assert.Equal(expected, MidiUtils.CalculatorTailWave(tail, envelope, 1000));
            Assert.Equal(new short[] { 1, 2, 3 }.Concat(expected), MidiUtils.CalculatorAdSrWave(1000, new List<short> { 1, 2, 3 }, tail, envelope));
        }

        [Fact]
        public void StepChangeRescalesTheEnvelopeToItsNewLengthAndDropsNodesThatFallTogether()
        {
            // step 32 at interval 8 lasts 256, which an envelope rounds down to 200
            var envelope = new List<Point> { new Point(0, 255), new Point(3, 200), new Point(1000, 100), new Point(2000, 0) };

            List<Point> rescaled = MidiUtils.CalculatorEnvelopeList(envelope, 32, 8);

            Assert.Equal(new[] { new Point(0, 255), new Point(100, 100), new Point(200, 0) }, rescaled);
        }
    }
}
