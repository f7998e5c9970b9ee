using Q_Midi.Utility;
using Xunit;

namespace Q_Midi.Tests.Utility
{
    /// <summary>
    /// Job 17: the piano's Auto Range on the chosen pitch section (PianoPitchEditorViewModel's
    /// ExecuteAutoPitchRange, whose view model holds WPF brushes, hands the section to PitchUtility
    /// by the current chip: NY5+, NY6 and NY7 by what the chip can play, NX1 by twelve keys).
    /// </summary>
    public class PitchUtilityTests
    {
        private static PitchSection Section(int basePitch, int minPitch, int maxPitch, int sampleRate = 16000)
        {
            return new PitchSection
            {
                BasePitch = basePitch,
                MinPitch = minPitch,
                MaxPitch = maxPitch,
                SourceFile = new WavFile { SampleRate = sampleRate },
            };
        }

        private static Instrument Instrument(params PitchSection[] sections)
        {
            var instrument = new Instrument { Name = "Piano" };
            foreach (PitchSection section in sections)
            {
                instrument.PitchSections.Add(section);
            }
            return instrument;
        }

        [Fact]
        public void AutoRangeFillsTheGapBetweenTheNeighboursUpToThePhLimitOfTheChip()
        {
            // a 16 kHz sample at key 60: NY7 (4 MHz, 8 channels, interpolation 16) plays it safely up
            // to PH 4096, i.e. 11 keys higher; NY6 (2 MHz, 6 channels, interpolation 8) up to 4095,
            // i.e. 16 keys higher. Lower keys have lower PH values.
            PitchSection high = Section(96, 90, 119);
            PitchSection middle = Section(60, 55, 62);
            PitchSection low = Section(36, 24, 47);
            Instrument instrument = Instrument(high, middle, low);

            PitchUtility.AutoValidPitchRange(instrument, middle, 4000000, IcSeries.NY7);
            Assert.Equal((48, 71), (middle.MinPitch, middle.MaxPitch));

            PitchUtility.AutoValidPitchRange(instrument, middle, 2000000, IcSeries.NY6);
            Assert.Equal((48, 76), (middle.MinPitch, middle.MaxPitch));

            Assert.Equal((24, 47), (low.MinPitch, low.MaxPitch));
            Assert.Equal((90, 119), (high.MinPitch, high.MaxPitch));
        }

        [Fact]
        public void SampleTooHighToPlayAboveItsBaseIsRangedUpToItsBaseOnly()
        {
            // 48 kHz on NY7 at 4 MHz: PH 6291 at the base key already
            PitchSection section = Section(60, 60, 60, 48000);

            PitchUtility.AutoValidPitchRange(Instrument(section), section, 4000000, IcSeries.NY7);

            Assert.Equal((24, 60), (section.MinPitch, section.MaxPitch));
        }

        [Fact]
        public void Nx1RangeIsTwelveKeysEachSideOfTheBaseWithinTheNeighboursAndTheNx1Keys()
        {
            PitchSection middle = Section(60, 60, 60);
            PitchSection lowest = Section(18, 18, 52);
            PitchSection highest = Section(110, 80, 110);
            PitchSection upper = Section(70, 66, 80);
            Instrument instrument = Instrument(middle, lowest, highest, upper);

            PitchUtility.Nx1SetPitchRange(instrument, middle, 12);
            PitchUtility.Nx1SetPitchRange(instrument, lowest, 12);
            PitchUtility.Nx1SetPitchRange(instrument, highest, 12);

            Assert.Equal((53, 65), (middle.MinPitch, middle.MaxPitch));
            Assert.Equal((12, 30), (lowest.MinPitch, lowest.MaxPitch));
            Assert.Equal((98, 119), (highest.MinPitch, highest.MaxPitch));
            Assert.Equal((66, 80), (upper.MinPitch, upper.MaxPitch));
        }

        [Fact]
        public void Ny5PlusAutoRangeFillsTheGapBetweenTheNeighboursWithinThePitchesItsTimerPlays()
        {
            // the NY5+ timer source plays a 16 kHz sample recorded at key 60 from key 36 to key 83
            PitchSection low = Section(28, 24, 30);
            PitchSection middle = Section(60, 58, 62);
            PitchSection high = Section(100, 90, 119);
            Instrument instrument = Instrument(high, low, middle);

            PitchUtility.Ny5PlusAutoValidPitchRange(instrument, middle);

            Assert.Equal((36, 83), (middle.MinPitch, middle.MaxPitch));
        }
    }
}
