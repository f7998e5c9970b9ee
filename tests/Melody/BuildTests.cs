/*
 * Drives a project's conversion, the NY5 MD2 encoder's steps, the panels that show convert
 * results, and the demo script and its .bin build, each in a fresh temporary folder. NewProject
 * makes a project named Song through UiDataService. Convert runs ConvertData and blocks until the
 * ProjectConverted event arrives. Report feeds results straight into the service's private event
 * raisers, so the view models that subscribe to the service receive them. Private steps of
 * Ny5BcEncoder and the convert worker's completion handler are called by name through
 * ServiceAccess.
 */
namespace Q_Midi.Tests.Melody
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Nyquest.Tools;
    using Nyquest.Tools.QCode;
    using Nyquest.Tools.QCode.BuildService;
    using Nyquest.MIDIConverter;
    using Nyquest.Md2FileConverter;
    using Nyquest.Md2FileConverter.Core;
    using Q_Midi.Tests.Model;
    using QMelody.Ui.Data.Convert;
    using QMelody.Ui.Data.Midi;
    using QMelody.Ui.Demo.Config;
    using QMelody.Ui.Encode;
    using QMelody.Ui.Encode.Infomation;
    using QMelody.Ui.Encode.Option;
    using QMelody.Ui.Encode.Result;
    using QMelody.Ui.Encode.Result.Midi;
    using QMelody.Ui.Enum;
    using QMelody.Ui.Infomation;
    using QMelody.Ui.Model.Instrument;
    using QMelody.Ui.Service;
    using QMelody.Ui.ViewModel;
    using Xunit;

    /// <summary>
    /// Jobs 80-82: converting the project, the demo script that a download builds and its build to the
    /// .bin, and the panels that show the results.
    /// </summary>
    public class BuildTests
    {
        /// <summary>
        /// Makes a project for the given series in the folder. The creation callback's outcome is
        /// ignored, so a failed creation shows up only in later asserts.
        /// </summary>
        private static UiDataService NewProject(TempFolder folder, IcSeries ic)
        {
            var service = new UiDataService();
            service.CreativeNewProject((ok, message) => { }, null, new NewProjectInfo { ProjectName = "Song", LocationPath = folder.Path, IcSeries = ic });
            return service;
        }

        /// <summary>
        /// Runs UiDataService.ConvertData and waits for its ProjectConverted event (null: none came).
        /// </summary>
        private static bool? Convert(UiDataService service)
        {
            bool? result = null;
            using var done = new ManualResetEventSlim();
            // Records the outcome and releases the wait. It can run on another thread than the
            // test's.
            EventHandler<ConvertEventArgs> converted = (sender, e) =>
            {
                result = e.Result;
                done.Set();
            };
            service.ProjectConverted += converted;
            var context = SynchronizationContext.Current;
            // A background worker captures the current context when it starts. Clearing it makes
            // the completion run on the thread pool instead of being queued behind this thread,
            // which sits blocked in Wait.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                service.ConvertData(ok => { }, null);
                // Gives up after ten seconds and leaves result null, so the caller can tell a
                // missing event from a failed convert.
                done.Wait(10000);
            }
            finally
            {
                // Restores the context and drops the handler even when the convert throws, so
                // later tests see neither.
                SynchronizationContext.SetSynchronizationContext(context);
                service.ProjectConverted -= converted;
            }
            return result;
        }

        /// <summary>
        /// Hands on results as a finished convert does, through UiDataService's own private raiser: a
        /// convert that has messages needs the WPF application resources for them, which Mono lacks.
        /// </summary>
        private static void Report(UiDataService service, string raiser, object results)
        {
            // The raiser is invoked with two arguments: a null sender, then the results, e.g. a
            // List<MessageResult> for ConvertErrorMessage.
            typeof(UiDataService).GetMethod(raiser, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new[] { null, results });
        }

        [Fact]
        public void ConvertRunsTheSeriesEncoderAndFailsWithoutACurrentIdb()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny2C);
            var converting = new List<bool>();
            service.ConvertSource += (sender, isConvert) => converting.Add(isConvert);

            // A Ny2C project converts, raising ConvertSource with true when the work starts and
            // false when it ends.
            Assert.True(Convert(service));
            Assert.Equal(new List<bool> { true, false }, converting);

            // After the switch to the NY5 series there is no current IDB to convert with, so the
            // same call reports failure.
            service.ChangeIcSeries(null, IcSeries.Ny5B5C);
            Assert.False(Convert(service));
        }

        [Fact]
        public void ConvertWhoseWorkThrowsEndsAndReportsAFailure()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny2C);
            var converting = new List<bool>();
            service.ConvertSource += (sender, isConvert) => converting.Add(isConvert);
            bool? result = null;
            service.ProjectConverted += (sender, e) => result = e.Result;

            // what the convert worker hands on when the encoder's copy of a MIDI file that was deleted throws
            ServiceAccess.Call(service, "ConvertBackgroundWorker_RunWorkerCompleted", null,
                new RunWorkerCompletedEventArgs(null, new FileNotFoundException("Could not find file", folder.Combine("MIDI", "a.mid")), false));

            // The completion handler is called directly, so no start is raised and only the
            // closing false appears. The thrown error must still end the convert with a false
            // result rather than none.
            Assert.Equal(new List<bool> { false }, converting);
            Assert.False(result);
        }

        [Fact]
        public void Ny5BcConvertWritesEachSongAndTheMd2AndReportsTheirRomSizesAndPatches()
        {
            using var folder = new TempFolder();
            string idbPath = folder.Combine("Song.idb");
            // Saves the model built by IdbTests.AddLeadAndKick to Song.idb, the IDB that the
            // option points at.
            new IdbService().SaveIdbFile((ok, message) => { }, 0, IdbTests.AddLeadAndKick(new IdbModel()), idbPath);
            var option = new Ny5BcEncodeOption
            {
                ConvertData = new Ny5BcConvertData { DestinationPath = folder.Combine("Song.md2") },
                IdbPath = idbPath,
                MidiDataList = new List<MidiData> { new MidiData { FilePath = TestMidi.Write(folder.Combine("MIDI", "a.mid"), 1, 5, (60, 0, 480)), OutputChannelCount = 1 } },
            };
            var encoder = new Ny5BcEncoder();
            // work holds the intermediate MD2 MIDI files, while FileOutputStreamProvider writes
            // the converted songs into folder.
            using var work = new TempFolder();

            // Ny5BcEncoder.Encode's steps as it joins them; its progress messages need the WPF application resources.
            var songs = (List<Md2MidiFile>)ServiceAccess.Call(encoder, "ConvertToMd2MidiFiles", option, work.Path);
            // The conversion writes a.m5x into folder, named after the MIDI file.
            var result = Nyquest.Md2FileConverter.Convert.ToM5XFile(songs, idbPath, new Md2FileConverterOptions(new FileOutputStreamProvider(folder.Path)));
            ServiceAccess.Call(encoder, "Md2FileWrite", result, songs, option);
            // One MIDI file must give exactly one result, and it must be the NY5 kind.
            var song = (Ny5BcMidiResult)Assert.Single((List<AbstractMidiResult>)ServiceAccess.Call(encoder, "ConvertToMidiResult", result, option));

            Assert.True(File.Exists(folder.Combine("Song.md2")));
            // RomSize counts half the file's bytes: a 1000-byte a.m5x gives 500.
            Assert.Equal(new FileInfo(folder.Combine("a.m5x")).Length / 2, song.RomSize);
            var lead = Assert.Single(song.GmDataList);
            Assert.Equal((5, "Lead", "Low", "H+T"), (lead.Number, lead.Name, lead.SubPatch, lead.Mode));
            // Exactly one program is listed. Its patches come tail first, then head, each with a
            // RomSize of 3.
            Assert.Equal(new[] { ("Tail.nyw", 3), ("Head.nyw", 3) }, lead.PatchList.Select(p => (p.Name, p.RomSize)));
        }

        [Fact]
        public void Ny5BcConvertThatFailsOnASongReportsWhy()
        {
            using var folder = new TempFolder();
            var option = new Ny5BcEncodeOption
            {
                ConvertData = new Ny5BcConvertData { DestinationPath = folder.Combine("Song.md2") },
                IdbPath = folder.Combine("Song.idb"),
                MidiDataList = new List<MidiData> { new MidiData { FilePath = folder.Combine("MIDI", "gone.mid"), OutputChannelCount = 1 } },
            };

            // Neither the MIDI file nor the IDB exists. Encode must turn the failure into a
            // result, since a throw would fail the test.
            var result = (MelodyEncodeResult)new Ny5BcEncoder().Encode(new EncodeConfig { IcSeries = IcSeries.Ny5B5C, ProjectDir = folder.Path, Option = option });

            Assert.Equal(ResultType.Error, result.ResultType);
            var message = Assert.Single(result.MessageResultList);
            Assert.Equal(ResultType.Error, message.ResultType);
            // The single error message names the missing file.
            Assert.Contains("gone.mid", message.Message);
        }

        [Fact]
        public void ErrorFilterAfterTheNextConvertStartsShowsNoEarlierMessages()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny2C);
            var errors = new ErrorListViewModel(service);
            Report(service, "ConvertErrorMessage", new List<MessageResult>
            {
                new MessageResult { ResultType = ResultType.Error, FileName = "a.mid", Message = "no notes" },
                new MessageResult { ResultType = ResultType.Warning, FileName = "a.mid", Message = "not quantized" },
            });
            // Filters the list to errors while both earlier messages are still held.
            errors.IsWarning = false;

            // Stands for the next convert starting, which must empty the stored messages.
            Report(service, "ConvertFinish", true);
            errors.IsWarning = true;

            // Switching the filter back rebuilds the list from what is stored. An old warning or
            // error here would mean it survived the new convert.
            Assert.Empty(errors.BuildMessageCollection);
        }

        [Fact]
        public void ResultPanelsListTheMessagesAndTheBuiltMidisAndClearOnTheNextConvert()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny2C);
            var messages = new ConvertMessageViewModel(service);
            var errors = new ErrorListViewModel(service);
            var information = new BuildInformationViewModel(service);

            // Each panel learns of results only through the service's events, so these calls fill
            // all three panels.
            Report(service, "ConvertMessage", new List<string> { "[a.mid] started", "Errors: 1, Warnings: 1" });
            Report(service, "ConvertErrorMessage", new List<MessageResult>
            {
                new MessageResult { ResultType = ResultType.Error, FileName = "a.mid", Message = "no notes", Track = 2, Meas = 3, Beat = 1, Tick = 0 },
                new MessageResult { ResultType = ResultType.Warning, FileName = "a.mid", Message = "not quantized" },
            });
            var gm = new GmEncodeData { Number = 5, Name = "Electric Piano 2", SubPatch = "Low", BasePitch = 60, MinPitch = 48, MaxPitch = 72, Mode = "H+T" };
            gm.PatchList.Add(new PatchEncodeData { Name = "ep.nyw", SampleRate = 16000, RomSize = 100 });
            Report(service, "BuildInformationDataChanged", new List<AbstractMidiResult>
            {
                new Ny5BcMidiResult { MidiData = new MidiData { FilePath = folder.Combine("MIDI", "a.mid") }, RomSize = 321, GmDataList = new List<GmEncodeData> { gm } },
            });

            Assert.Equal(new[] { "[a.mid] started", "Errors: 1, Warnings: 1" }, messages.MessageCollection.Select(m => m.Message));
            // The warning is listed before the error, so index 1 below is the error, with track 2
            // and measure 3.
            Assert.Equal(new[] { "not quantized", "no notes" }, errors.BuildMessageCollection.Select(m => m.Message));
            var error = errors.BuildMessageCollection[1];
            Assert.Equal((BuildMessageType.Error, 2, 3), (error.Type, error.MidiTrack, error.Meas));
            errors.IsWarning = false;
            Assert.Equal("no notes", Assert.Single(errors.BuildMessageCollection).Message);
            var midi = Assert.Single(information.BuildInformation);
            Assert.Equal(("a.mid", 321), (midi.FileName, midi.RomSize));
            var program = Assert.Single(midi.GmDatas);
            // Note numbers are shown as names with octave 4 at 60: 60 is C4, 48 is C3 and 72 is
            // C5.
            Assert.Equal((5, "C4", "C3", "C5", "H+T"), (program.Number, program.BasePitch, program.MinPitch, program.MaxPitch, program.Mode));
            Assert.Equal(("ep.nyw", 16000, 100), (program.PatchDatas[0].Name, program.PatchDatas[0].SampleRate, program.PatchDatas[0].RomSize));

            // Running a new convert must leave all three panels empty of the earlier results.
            Convert(service);
            Assert.Empty(messages.MessageCollection);
            Assert.Empty(errors.BuildMessageCollection);
            Assert.Empty(information.BuildInformation);
        }

        [Fact]
        public void DownloadDemoScriptListsTheSongsAndTheirChannels()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Demo5B.qc");
            var config = new Ny5BcDemoConfig
            {
                ProjectPath = path,
                MdbFilePath = folder.Combine("Song.md2"),
                MidiList = new List<MidiData>
                {
                    new MidiData { FilePath = folder.Combine("MIDI", "a.mid"), OutputChannelCount = 3 },
                    new MidiData { FilePath = folder.Combine("MIDI", "b.mid"), OutputChannelCount = 1 },
                },
            };

            // Export writes the script even though neither the MIDI files nor the MD2 file exists.
            Assert.True(new DemoService().Export(config));

            string[] lines = File.ReadAllLines(path);
            // The line after [Melody Database] holds only the MD2 file's name, which the build
            // looks for beside the script.
            Assert.Equal("Song.md2", lines[Array.IndexOf(lines, "[Melody Database]") + 1]);
            // Songs are numbered from M0 in list order, each with its output channel count.
            Assert.Contains(";M0 = a.mid, 3 Channel", lines);
            Assert.Contains(";M1 = b.mid, 1 Channel", lines);
            // The song count is written in hex: two songs give 0x0002.
            Assert.Contains("Song_Cnt = 0x0002", lines);
            Assert.Contains("Pre_Song_CntL = 0x01", lines);
            // The channel counts form the Tracks block in song order: 3 and 1 give [3,1].
            Assert.Contains("Tracks: {\n[3,1]\n}", File.ReadAllText(path));
        }

        [Fact]
        public void DownloadBuildsTheDemoScriptAndTheMelodyDatabaseItNamesIntoTheBin()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Demo5B.qc");
            // The MD2 file only has to exist for the build to pack it, so three bytes of
            // placeholder text are enough.
            File.WriteAllText(folder.Combine("Song.md2"), "md2");
            var config = new Ny5BcDemoConfig { ProjectPath = path, MdbFilePath = folder.Combine("Song.md2"), MidiList = new List<MidiData> { new MidiData { FilePath = folder.Combine("MIDI", "a.mid"), OutputChannelCount = 1 } } };
            Assert.True(new DemoService().Export(config));

            // as UiDataService's download worker (which names Application) builds the script
            QCodeBuildService.GetInstance(ToolInfoManager.GetInfo(ToolId.QCode)).Build(new QCodeCompilerInvokeParameter(path));

            // The .bin takes the script's name without the _Pack suffix, which an NX13FM54A body
            // line would add.
            Dictionary<string, byte[]> packed = Utility.QcFileTests.Unpack(Path.ChangeExtension(path, "bin"));
            // The script is packed first, then the MD2 file it names, each copied byte for byte.
            Assert.Equal(new[] { "Demo5B.qc", "Song.md2" }, packed.Keys);
            Assert.Equal(File.ReadAllBytes(path), packed["Demo5B.qc"]);
            Assert.Equal(File.ReadAllBytes(folder.Combine("Song.md2")), packed["Song.md2"]);
        }
    }
}
