/*
 * Tests the piano-key player by reading it in 16-bit bytes, as the wave output does. Key turns
 * pairs of numbers into (position, level) envelope nodes over a source where every sample is
 * 10000, so each output is 10000 * level / 32767, and 16384 gives 5000. The tests set attack,
 * decay, sustain and release ranges, read once, then may set ForceRelease and read again, checking
 * how many samples come back and where the key stops. Releasing before the release range is
 * expected to move Release.End.
 */
namespace Q_Midi.Tests.ViewModel
{
    using System.Collections.Generic;
    using System.Linq;
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// Job 18: a piano key of the pitch editor plays the sub-patch through its envelope
    /// (PianoPitchEditorViewModel.AdsrWaveProvider, which PlayAdsr2 hands to the wave output: the
    /// output is a device and is not rebuilt). Levels are on a 0..32767 scale; every source sample
    /// is 10000, so each output sample shows the envelope level at its position. The wave output
    /// reads the key as an IWaveProvider, in bytes, and so do the tests.
    /// </summary>
    public class PianoKeyPreviewTests
    {
        /// <summary>
        /// Pairs are read as (position, level), so an odd count of numbers throws
        /// IndexOutOfRangeException; the loop covers the whole source.
        /// </summary>
        private static PianoPitchEditorViewModel.AdsrWaveProvider Key(int sampleCount, params double[] nodes)
        {
            var envNodes = new List<INode>();
            for (int i = 0; i < nodes.Length; i += 2)
            {
                envNodes.Add(new LineNode(nodes[i], nodes[i + 1]));
            }
            return new PianoPitchEditorViewModel.AdsrWaveProvider
            {
                Samples = Enumerable.Repeat(10000, sampleCount).ToList(),
                Loop = new Range(0, sampleCount - 1),
                EnvNodes = envNodes
            };
        }

        /// <summary>
        /// Reads up to sampleCount samples as the wave output does and returns those produced.
        /// </summary>
        private static short[] Read(NAudio.Wave.IWaveProvider key, int sampleCount)
        {
            var bytes = new byte[sampleCount * 2];
            // The key returns fewer bytes once it stops, so the sample count comes from the bytes
            // actually read, not from the request.
            int count = key.Read(bytes, 0, bytes.Length) / 2;
            var samples = new short[count];
            System.Buffer.BlockCopy(bytes, 0, samples, 0, count * 2);
            return samples;
        }

        [Fact]
        public void AttackPassesDecayAndReleaseFollowTheEnvelopeAndReleaseEndStopsTheKey()
        {
            var key = Key(100, 0, 32767, 5, 32767, 10, 16384, 15, 0);
            key.Attack = new Range(0, 4);
            key.Decay = new Range(5, 10);
            key.Release = new Range(11, 15);

            short[] buffer = Read(key, 100);

            // The release ends at 15, so only samples 0 to 14 are produced out of the 100 asked
            // for.
            Assert.Equal(15, buffer.Length);
            Assert.All(buffer.Take(6), sample => Assert.Equal(10000, sample));
            Assert.Equal(5000, buffer[10]);
            Assert.Equal(2000, buffer[13]);
        }

        [Fact]
        public void HeldKeyRepeatsItsSustainAndReleasedKeyPlaysTheReleaseOnce()
        {
            var key = Key(10, 0, 32767, 2, 32767, 4, 16384, 6, 16384, 10, 0);
            key.Attack = new Range(0, 1);
            key.Decay = new Range(2, 4);
            key.Sustain = new Range(4, 5);
            key.Release = new Range(6, 10);

            short[] held = Read(key, 50);
            Assert.Equal(50, held.Length);
            // Sample 3 lies halfway from level 32767 at 2 to 16384 at 4, about 24575, which gives
            // 7500; from 4 on, the sustain range repeats at 5000.
            Assert.Equal(new short[] { 10000, 10000, 10000, 7500 }, held.Take(4));
            Assert.All(held.Skip(4), sample => Assert.Equal(5000, sample));

            key.ForceRelease = true;
            // After the release flag, the release from 16384 at 6 to 0 at 10 gives four falling
            // samples, and later reads return nothing.
            Assert.Equal(new short[] { 5000, 3750, 2500, 1250 }, Read(key, 50));
            Assert.Empty(Read(key, 50));
        }

        [Fact]
        public void KeyReleasedDuringTheAttackRampsDownFromItsCurrentLevel()
        {
            var key = Key(100, 0, 32767, 10, 32767, 20, 16384, 30, 0);
            key.Attack = new Range(0, 9);
            key.Decay = new Range(10, 19);
            key.Release = new Range(20, 30);
            Read(key, 5);

            key.ForceRelease = true;
            short[] buffer = Read(key, 200);

            // Released at position 5 during the attack, the key is expected to stretch Release.End
            // from 30 to 80 and produce 60 samples starting at its current level.
            Assert.Equal(80, key.Release.End);
            Assert.Equal(60, buffer.Length);
            Assert.Equal(10000, buffer[0]);
            Assert.Equal(7500, buffer[25]);
            Assert.Equal(5000, buffer[50]);
        }

        [Fact]
        public void KeyReleasedDuringALongReleasePlaysItToItsEnd()
        {
            var key = Key(100, 0, 32767, 10, 32767, 20, 16384, 60, 0);
            key.Attack = new Range(0, 9);
            key.Decay = new Range(10, 19);
            key.Release = new Range(20, 60);
            Read(key, 25);

            key.ForceRelease = true;

            // Released at 25, already inside the release running to 60, the key is expected to
            // play the remaining 35 samples, 10 and then 25.
            Assert.Equal(10, Read(key, 10).Length);
            Assert.Equal(25, Read(key, 100).Length);
            Assert.Empty(Read(key, 100));
        }

        [Fact]
        public void KeyReleasedBelowAFullScaleReleaseNodeRampsUpToIt()
        {
            var key = Key(100, 0, 16384, 10, 16384, 20, 32767, 30, 0);
            key.Decay = new Range(0, 19);
            key.Release = new Range(20, 30);
            Read(key, 5);

            key.ForceRelease = true;
            short[] buffer = Read(key, 200);

            // Released at level 16384 below the release node's 32767, Release.End is expected to
            // move to 55, giving 35 samples starting at 5000.
            Assert.Equal(55, key.Release.End);
            Assert.Equal(35, buffer.Length);
            Assert.Equal(5000, buffer[0]);
        }

        [Fact]
        public void KeyWithoutSustainOrReleasePlaysItsSource()
        {
            var key = Key(10, 0, 32767, 9, 32767);
            key.Attack = new Range(0, 9);

            short[] buffer = Read(key, 20);

            // All 20 requested samples come back at full level even though the source holds only
            // 10.
            Assert.Equal(20, buffer.Length);
            Assert.All(buffer, sample => Assert.Equal(10000, sample));
        }
    }
}
