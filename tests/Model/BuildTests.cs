/*
 * Drives the build steps of the project service: reading converter settings from the demo
 * settings, reducing the IDB after conversion, packing a .qmd and exporting resources. Service
 * methods are reached by name through ServiceAccess. An out argument travels in a one-element
 * object array, and the list of converted MIDI paths is read back from that array afterwards. The
 * steps run in a fixed order. The settings call yields the config and the MIDI list. The converter
 * turns the config into a result. Reduction needs that result. Packing takes the MIDI list and the
 * reduced IDB.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nyquest.Core;
using Nyquest.MIDIConverter;
using Nyquest.MIDIConverter.Core;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Jobs 52 and 54: the .qmd build, the converter settings taken from the demo settings, the .qmd
    /// package of the converter's files, and the resource export.
    /// </summary>
    [Collection("Model")]
    public class BuildTests
    {
        /// <summary>
        /// The NY7 B/C fields map across: Volume to InitialVolume, PushPullGain to
        /// PushPullGainIndex, TimeInterval to EnvelopeServiceTime and DecayTime to
        /// EnvelopeDecayTime. The NY6 setting beside it goes into OtherOptions.
        /// </summary>
        [Fact]
        public void ConverterSettingsComeFromTheCurrentChipWithTheOtherChipsBeside()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var ny6 = new Ny6DemoSetting();
            var ny7bc = new Ny7bcDemoSetting { Volume = 4, PushPullGain = 7, VoiceOutput = Ny7bcVoiceOutput.DAC, DynamicAllocation = false, TimeInterval = 10.24, DecayTime = 30 };
            project.DemoSettings.Add(ny6);
            project.DemoSettings.Add(ny7bc);
            project.DemoSettings.Current = ny7bc;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            // The single null slot receives the method's out list of converted MIDI paths. It
            // stays empty here because the project holds no MIDI files.
            object[] args = { null };

            var config = ServiceAccess.Call(service, "GetQmdConvertSettings2", args) as NY7QMidiConfig;

            Assert.NotNull(config);
            Assert.Empty((List<string>)args[0]);
            Assert.Equal(MidiChipSeries.Ny7BC, config.ChipSeries);
            Assert.Equal(4, config.InitialVolume);
            Assert.Equal(7, config.PushPullGainIndex);
            Assert.Equal(VoiceOutput.DAC, config.VoiceOutput);
            Assert.False(config.DynamicAllocation);
            Assert.Equal(10.24, config.EnvelopeServiceTime);
            Assert.Equal(30, config.EnvelopeDecayTime);
            // Assert.Single with a predicate passes only if exactly one option is keyed NY6.
            Assert.IsType<NY6QMidiConfig>(Assert.Single(config.OtherOptions, o => o.Key == ChipFamily.NY6).Value);
        }

        /// <summary>
        /// Each .qmd starts with a 4-byte tag, an Int32 format version and an Int32 entry count.
        /// Each entry follows as a length-prefixed name string, an Int32 byte length and that many
        /// bytes.
        /// </summary>
        [Fact]
        public void QmdPackageHoldsTheMidiThenTheIdbThenTheOptionsWithItsFormatVersion()
        {
            using var folder = new TempFolder();
            string mid = TestMidi.Write(folder.Combine("a.mid"), 1, 0, (60, 0, 480));
            string idb = folder.Combine("a.idb3");
            string config = folder.Combine("a.cfg");
            File.WriteAllText(idb, "idb");
            File.WriteAllText(config, "cfg");
            var service = new QMidiProjectService();

            // The version depends on the two flags: both true gives 2, only reduced gives 1, and
            // neither gives 0.
            foreach (var (pcm8, reduced, version) in new[] { (true, true, 2), (false, true, 1), (false, false, 0) })
            {
                string qmd = folder.Combine("a" + version + ".qmd");
                ServiceAccess.Call(service, "GenerateQmdFile", new List<string> { mid }, idb, config, qmd, pcm8, reduced);

                using (var reader = new BinaryReader(File.OpenRead(qmd), Encoding.UTF8))
                {
                    Assert.Equal("QMD ", Encoding.ASCII.GetString(reader.ReadBytes(4)));
                    Assert.Equal(version, reader.ReadInt32());
                    Assert.Equal(3, reader.ReadInt32());
                    var names = new List<string>();
                    for (int i = 0; i < 3; i++)
                    {
                        names.Add(reader.ReadString());
                        // Skips the entry's content so the next read lands on the following name.
                        reader.ReadBytes(reader.ReadInt32());
                    }
                    // Entries are named by file name only, without folders, and come in the order
                    // MIDI, IDB, options.
                    Assert.Equal(new[] { "a.mid", "a.idb3", "a.cfg" }, names);
                }
            }
        }

        /// <summary>
        /// An NY7 B/C project whose current IDB has two piano sections on one wave, and a song on the upper one.
        /// </summary>
        private static QMidiProjectService PianoSongProject(TempFolder folder, out QMidiProject project)
        {
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out project);
            IdbFile idb = project.CurrentIdbFile;
            WavFile wav = service.OpenWavFile(TestWave.Write(folder.Combine("piano.wav"), 16000, TestWave.Ramp(800), 60));
            idb.SourceFiles.Add(wav);
            // The sections split the keyboard at 59/60, so the song's notes 64 and 67 both fall in
            // Piano_72 and Piano_48 goes unplayed.
            idb.Instruments[0].PitchSections.Add(new PitchSection { Name = "Piano_48", SourceFile = wav, BasePitch = 48, MinPitch = 0, MaxPitch = 59 });
            idb.Instruments[0].PitchSections.Add(new PitchSection { Name = "Piano_72", SourceFile = wav, BasePitch = 72, MinPitch = 60, MaxPitch = 127 });
            // Saving writes the new sections into the IDB at its own path, the file that later
            // build steps work from.
            service.SaveNewIdbFile(idb, idb.FilePath);
            project.MidFiles.Add(TestMidi.Song(TestMidi.Write(folder.Combine("MIDI", "song.mid"), 1, 0, (64, 0, 480), (67, 240, 480))));
            return service;
        }

        /// <summary>
        /// Only the played section and the played drum survive the reduction.
        /// </summary>
        [Fact]
        public void BuildPacksTheMidisTheIdbReducedToThePlayedSectionAndDrumAndTheOptions()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = PianoSongProject(folder, out QMidiProject project);
            IdbFile idb = project.CurrentIdbFile;
            WavFile kick = service.OpenWavFile(TestWave.Write(folder.Combine("kick.wav"), 16000, TestWave.Ramp(400), 36));
            idb.SourceFiles.Add(kick);
            // Keys 36 and 38 both get a timbre from the kick wave, but drums.mid plays only 36.
            // The reduced IDB should therefore keep just the key-36 timbre.
            service.NewTimbre(idb.Percussions[36], kick);
            service.NewTimbre(idb.Percussions[38], kick);
            service.SaveNewIdbFile(idb, idb.FilePath);
            project.MidFiles.Add(TestMidi.Song(TestMidi.Write(folder.Combine("MIDI", "drums.mid"), 10, 0, (36, 0, 240))));

            // the steps of ConvertQmdBackgroundWorker_DoWork that run here: the worker itself reads UiService, and
            // its IDB check and its completion (which hands on the report and the CPU-loading curves) MessageService
            object[] args = { null };
            IMidiConvertFullResult result = MIDIConverterManager.Convert((AbstractQMidiConfig)ServiceAccess.Call(service, "GetQmdConvertSettings2", args));
            // Reduction takes the conversion result to learn what was played and returns the path
            // of the reduced IDB file.
            string reducedIdb = (string)ServiceAccess.Call(service, "ReduceIdbFileSizeAfterConverted", project.CurrentIdbFile.FilePath, result);
            ServiceAccess.Call(service, "GenerateQmdFile", (List<string>)args[0], reducedIdb, folder.Combine("midiOption.xml"), folder.Combine("Song.qmd"), false, false);

            var packed = new Dictionary<string, byte[]>();
            using (var reader = new BinaryReader(File.OpenRead(folder.Combine("Song.qmd")), Encoding.UTF8))
            {
                // Skips the tag and version already checked in the package test.
                reader.ReadBytes(8);
                // Reads entries until as many names as the header's count are held. A repeated
                // name would make Dictionary.Add throw.
                for (int count = reader.ReadInt32(); packed.Count < count;)
                {
                    packed.Add(reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
                }
            }
            // Both MIDI files come before the IDB and the options, in the order they were added to
            // the project.
            Assert.Equal(new[] { "song.mid", "drums.mid", "Song.idb3", "midiOption.xml" }, packed.Keys);
            // Written back to disk so OpenNewIdbFile can read the packed IDB like any other.
            File.WriteAllBytes(folder.Combine("Reduced.idb3"), packed["Song.idb3"]);
            IdbFile reduced = service.OpenNewIdbFile(folder.Combine("Reduced.idb3"));
            Assert.Equal(new[] { "Piano_72" }, reduced.Instruments.SelectMany(i => i.PitchSections).Select(p => p.Name));
            Assert.Equal(new[] { "Bass_Drum_1_36" }, reduced.Percussions.SelectMany(p => p.Timbres).Select(t => t.Name));
        }

        /// <summary>
        /// The song's channel 1 is marked not converted, while the drums' channel 10 keeps the
        /// default.
        /// </summary>
        [Fact]
        public void ChannelsMarkedNotConvertedAreLeftOutOfTheConvertedMidi()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = PianoSongProject(folder, out QMidiProject project);
            project.MidFiles[0].MidiChannels.Add(new MidChannel { Number = 1, IsConverted = false });
            project.MidFiles.Add(TestMidi.Song(TestMidi.Write(folder.Combine("MIDI", "drums.mid"), 10, 0, (36, 0, 240))));
            project.MidFiles[1].MidiChannels.Add(new MidChannel { Number = 10 });

            object[] args = { null };
            ServiceAccess.Call(service, "GetQmdConvertSettings2", args);

            // Re-reads each converted MIDI to see which channels still hold note-on events. The
            // song is left with none, and the drums keep channel 10.
            var converted = ((List<string>)args[0]).Select(p => new Nyquest.Audio.Midi.NormalMidiFile(p).NoteOnEventsByChannel.Keys).ToList();
            Assert.Empty(converted[0]);
            Assert.Equal(new[] { 10 }, converted[1]);
        }

        /// <summary>
        /// The export completion writes one .mx per song into Midi_Lib and each played wave into
        /// Inst_Lib under the project folder. It reports through ProjectResourcesExported.
        /// </summary>
        [Fact]
        public void ExportedResourcesAreTheSongsNotesAndThePlayedWaveInTheProjectFolder()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = PianoSongProject(folder, out QMidiProject project);
            ProjectConvertResult exported = null;
            service.ProjectResourcesExported += (s, e) => exported = e.ConvertResult;

            // the step of ExportResourcesBackgroundWorker_DoWork (which reads UiService), then its completion
            object[] args = { null };
            IMidiConvertFullResult result = MIDIConverterManager.Convert((AbstractQMidiConfig)ServiceAccess.Call(service, "GetQmdConvertSettings2", args));
            // Stands in for the worker finishing, handing the conversion result to its completion
            // handler.
            ServiceAccess.Complete(service, "ExportResourcesBackgroundWorker_RunWorkerCompleted", result);

            Assert.Equal(ConvertResult.Success, exported.Result);
            Assert.Equal(new[] { "song.mx" }, Directory.GetFiles(folder.Combine("Midi_Lib")).Select(Path.GetFileName));
            Assert.Equal(new[] { "piano.wav" }, Directory.GetFiles(folder.Combine("Inst_Lib")).Select(Path.GetFileName));
        }

        [Fact]
        public void ExportWhoseConverterFailsReportsTheError()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = PianoSongProject(folder, out QMidiProject project);
            ProjectConvertResult exported = null;
            service.ProjectResourcesExported += (s, e) => exported = e.ConvertResult;

            // what ExportResourcesBackgroundWorker_DoWork hands on when the converter throws
            ServiceAccess.Complete(service, "ExportResourcesBackgroundWorker_RunWorkerCompleted", new List<string> { "The IDB cannot be read." });

            Assert.Equal(ConvertResult.Error, exported.Result);
            Assert.Equal("The IDB cannot be read.", Assert.Single(exported.Messages).Description);
        }
    }
}
