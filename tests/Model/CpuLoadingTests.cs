/*
 * Checks MidiUtility.GetMaxCpuLoading, the peak CPU loading of a MIDI file played through an IDB.
 * Loading should grow with notes that overlap, but not past the channel count. It should fall as
 * the clock rises, and the optional last argument should write a list file.
 */
using System.IO;
using Nyquest.Audio.Midi;
using Q_Midi.Tests.Melody;
using Q_Midi.Utility;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Jobs 27 and 37: the NX1 CPU-loading estimate of a MIDI file played through an IDB, and its list
    /// file.
    /// </summary>
    [Collection("Model")]
    public class CpuLoadingTests
    {
        /// <summary>
        /// One 2-second wave (32000 samples at 16000 Hz) under a single section spanning pitches
        /// 0-127, so every note plays piano.wav.
        /// </summary>
        private static IdbFile PianoIdb()
        {
            var idb = new IdbFile();
            var wav = new WavFile { FilePath = "/idb/piano.wav", Name = "piano.wav", SampleRate = 16000, SampleDataLength = 32000 };
            idb.SourceFiles.Add(wav);
            var piano = new Instrument { Name = "Piano", Number = 0 };
            piano.PitchSections.Add(new PitchSection { Name = "Piano_60", SourceFile = wav, BasePitch = 60, MinPitch = 0, MaxPitch = 127 });
            idb.Instruments.Add(piano);
            return idb;
        }

        [Fact]
        public void NotesSoundingTogetherLoadMoreUpToTheChannelCountAndAreListed()
        {
            using var folder = new TempFolder();
            // The chord sounds three notes at once from tick 0, while the melody spaces the same
            // notes 960 ticks apart, each 480 long, so none overlap.
            NormalMidiFile chord = new NormalMidiFile(TestMidi.Write(folder.Combine("chord.mid"), 1, 0, (60, 0, 480), (64, 0, 480), (72, 0, 480)));
            NormalMidiFile melody = new NormalMidiFile(TestMidi.Write(folder.Combine("melody.mid"), 1, 0, (60, 0, 480), (64, 960, 480), (72, 1920, 480)));
            IdbFile idb = PianoIdb();
            string list = folder.Combine("chord.lst");

            // Only this call passes a list path, so only it writes chord.lst.
            double chordLoading = MidiUtility.GetMaxCpuLoading(chord, idb, 16000000, 8, 16000, list);
            double melodyLoading = MidiUtility.GetMaxCpuLoading(melody, idb, 16000000, 8, 16000);
            double chordOnOneChannel = MidiUtility.GetMaxCpuLoading(chord, idb, 16000000, 1, 16000);
            double melodyOnOneChannel = MidiUtility.GetMaxCpuLoading(melody, idb, 16000000, 1, 16000);

            Assert.True(melodyLoading > 0);
            Assert.True(chordLoading > melodyLoading);
            // With one channel the overlapping chord loads no more than the melody, equal to 9
            // decimal places.
            Assert.Equal(melodyOnOneChannel, chordOnOneChannel, 9);
            string text = File.ReadAllText(list);
            // The list header echoes the clock and channel count, and each note line names its
            // note and wave.
            Assert.Contains(";  High Clock Frequency = 16000000 Hz", text);
            Assert.Contains(";  MIDI Channel = 8", text);
            Assert.Contains("Note = GM_64(", text);
            Assert.Contains(") - piano.wav", text);
        }

        [Fact]
        public void FasterClocksGiveALowerLoadingForTheSameNotes()
        {
            using var folder = new TempFolder();
            NormalMidiFile chord = new NormalMidiFile(TestMidi.Write(folder.Combine("chord.mid"), 1, 0, (60, 0, 480), (67, 0, 480)));
            IdbFile idb = PianoIdb();

            double at12 = MidiUtility.GetMaxCpuLoading(chord, idb, 12000000, 8, 16000);
            double at16 = MidiUtility.GetMaxCpuLoading(chord, idb, 16000000, 8, 16000);
            double at24 = MidiUtility.GetMaxCpuLoading(chord, idb, 24000000, 8, 16000);
            double at32 = MidiUtility.GetMaxCpuLoading(chord, idb, 32000000, 8, 16000);

            // Loading must fall strictly as the clock rises through 12, 16, 24 and 32 MHz. The
            // message prints all four values on failure.
            Assert.True(at12 > at16 && at16 > at24 && at24 > at32, $"{at12} {at16} {at24} {at32}");
        }
    }
}
