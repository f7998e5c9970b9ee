/*
 * Exercises the IDB handling of QMidiProjectService against real files in a TempFolder. Each test
 * builds a QMidiProject with one demo setting, either through NewProject or
 * ServiceAccess.WithNewIdb, and binds a service to it with ServiceAccess. It then subscribes to
 * the service's events and runs one operation, checking the project's IdbFiles, CurrentIdbFile and
 * IsDirty together with the events it recorded. Round trips save with SaveNewIdbFile and read back
 * through OpenNewIdbFile, so the result proves what reached the file, not what stayed in memory.
 * The class sits in the xUnit "Model" collection, so its tests do not run in parallel with other
 * tests in that collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nyquest.Md2FileConverter;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Q_Midi.Utility;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Service;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Jobs 8-10, 12, 13 and 28: add, create, remove, reorder and set the current IDB, save instruments as
    /// an IDB, merge IDBs, the patch list and the encode-algorithm mapping, through the project service
    /// holding a project.
    /// </summary>
    [Collection("Model")]
    public class IdbTests
    {
        /// <summary>
        /// Builds a project at the given .mpr3 path whose demo settings hold just the given
        /// setting, made current; the tests pick the setting type to steer the format-dependent
        /// behaviour they check, such as the NY5Plus subpatch count or NY6 vibrato.
        /// </summary>
        private static QMidiProject NewProject(string mprFilePath, IDemoSetting setting)
        {
            var project = new QMidiProject(mprFilePath);
            // The setting is added to the list before it is made Current, so Current always refers
            // to a member of DemoSettings.
            project.DemoSettings.Add(setting);
            project.DemoSettings.Current = setting;
            return project;
        }

        [Fact]
        public void NewIdbIsSavedAndAddedAndAnNy5PlusLiteOneIsReducedWithTheProjectsSubpatchCount()
        {
            using var folder = new TempFolder();
            // A Lite NY5Plus setting with ToneSubpatchMaximum 2; the bank read back below must
            // report ReducedMidi, series NY5Plus and subpatch count 2, so CreateNewIdb takes all
            // three from the current setting.
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny5PlusDemoSetting { Type = ProjectType.Lite, ToneSubpatchMaximum = 2 });
            QMidiProjectService service = ServiceAccess.WithProject(project);
            var added = new List<IdbFile>();
            // The handler is attached before the call, so the list holds exactly the files the
            // event reports.
            service.IdbFileAdded += (s, e) => added.AddRange(e.IdbFiles);
            string path = folder.Combine("Instrument DataBase", "Tone.idb3");

            // CreateNewIdb both writes the file at the given path and adds the bank to the
            // project, raising IdbFileAdded once with the same object that ends up in IdbFiles.
            service.CreateNewIdb(path);

            IdbFile idb = Assert.Single(project.IdbFiles);
            Assert.Equal(new[] { idb }, added);
            Assert.True(project.IsDirty);
            // Reading the file back, rather than inspecting the added object, shows what was
            // written; a freshly created bank carries 128 instruments.
            IdbFile read = service.OpenNewIdbFile(path);
            Assert.Equal(IdbType.ReducedMidi, read.Type);
            Assert.Equal("NY5Plus", read.IcSeries);
            Assert.Equal(2, read.Ny5PlusSubpatchCount);
            Assert.Equal(128, read.Instruments.Count);
        }

        [Fact]
        public void InstrumentsSavedAsAnIdbKeepTheirPitchSectionsAndWave()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny7bcDemoSetting());
            QMidiProjectService service = ServiceAccess.WithProject(project);
            // An 800-sample ramp; TestWave.Write also gets 16000, 62, 100 and 700, and the source
            // read back must report sample rate 16000 and base pitch 62.
            short[] samples = TestWave.Ramp(800);
            WavFile wav = service.OpenWavFile(TestWave.Write(folder.Combine("piano.wav"), 16000, samples, 62, 100, 700));
            string path = folder.Combine("Selected.idb3");

            // as the instrument tree's "save selected instruments as IDB" builds it
            IdbFile idb = service.CreateNewIdbFile(path);
            // Only instrument 0 gets a section, with every field set to a distinct value so each
            // can be checked after the round trip.
            idb.Instruments[0].PitchSections.Add(new PitchSection
            {
                Name = "Piano_62",
                SourceFile = wav,
                BasePitch = 62,
                MinPitch = 50,
                MaxPitch = 70,
                Mode = SynthesizeMode.HeadAndTail,
                LoopRange = new Range(100, 700),
                SynthesizeWavTime = 90,
            });
            // The wave is also listed in the bank's SourceFiles; after reading back, the section's
            // SourceFile must be the very object in that list (Assert.Same), so the reader links
            // sections to the shared source list by reference.
            idb.SourceFiles.Add(wav);
            service.SaveNewIdbFile(idb, path);

            IdbFile read = service.OpenNewIdbFile(path);
            PitchSection section = Assert.Single(read.Instruments[0].PitchSections);
            Assert.Equal("Piano_62", section.Name);
            Assert.Equal(62, section.BasePitch);
            Assert.Equal(50, section.MinPitch);
            Assert.Equal(70, section.MaxPitch);
            Assert.Equal(SynthesizeMode.HeadAndTail, section.Mode);
            Assert.Equal(100, section.LoopRange.Start);
            Assert.Equal(700, section.LoopRange.End);
            Assert.Equal(90, section.SynthesizeWavTime);
            WavFile source = Assert.Single(read.SourceFiles);
            Assert.Same(source, section.SourceFile);
            Assert.Equal("piano.wav", source.Name);
            Assert.Equal(16000, source.SampleRate);
            Assert.Equal(62, source.BasePitch);
            // The stored wave is reopened from the FilePath the read-back source gives, and its
            // samples compared as ints, so the saved copy must hold the exact ramp.
            Assert.Equal(samples.Select(s => (int)s), service.OpenWavFile(source.FilePath).Samples);
            // Every instrument other than 0 must come back with no sections.
            Assert.All(read.Instruments.Skip(1), instrument => Assert.Empty(instrument.PitchSections));
        }

        [Fact]
        public void OpenedIdbJoinsTheProjectOnceAndNotAgainUnderItsPath()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny7bcDemoSetting());
            QMidiProjectService service = ServiceAccess.WithProject(project);
            string path = folder.Combine("Other.idb3");
            // The bank is written before the handler is attached, so only the later AddNewIdb
            // calls are recorded.
            service.SaveNewIdbFile(service.CreateNewIdbFile(path), path);
            var added = new List<IdbFile>();
            service.IdbFileAdded += (s, e) => added.AddRange(e.IdbFiles);

            // Opening the same path twice yields two separate objects; the second AddNewIdb must
            // be ignored because a bank with that path is already in the project, leaving only the
            // first object listed and reported once.
            IdbFile opened = service.OpenNewIdbFile(path);
            service.AddNewIdb(opened);
            service.AddNewIdb(service.OpenNewIdbFile(path));

            Assert.Equal(new[] { opened }, project.IdbFiles);
            Assert.Equal(new[] { opened }, added);
            Assert.True(project.IsDirty);
            Assert.True(service.ContainsIdbFile(path));
            // ContainsIdb matches by file name regardless of case: "OTHER.idb3" finds Other.idb3.
            Assert.True(service.ContainsIdb("OTHER.idb3"));
        }

        [Fact]
        public void Ny5IdbAddedFromAnMd2PackageJoinsTheProjectAsAnIdb3Bank()
        {
            using var folder = new TempFolder();
            string idbPath = folder.Combine("Song.idb");
            // An NY5 bank with a lead and a kick, built by the melody tests' helper, is saved as a
            // .idb through IdbService; the status callback discards its arguments.
            new IdbService().SaveIdbFile((ok, message) => { }, 0, Melody.IdbTests.AddLeadAndKick(new IdbModel()), idbPath);
            string md2Path = folder.Combine("Ny5.md2");
            // The .idb becomes the only entry of an .md2 package.
            Md2FileManager.Write(md2Path, new List<AbstractFileData> { new IdbFileData(idbPath) });
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny7bcDemoSetting());
            QMidiProjectService service = ServiceAccess.WithProject(project);

            // OpenNy5Idb reads the package and converts it; the converted file must appear as
            // Ny5.idb3, named after the .md2, in the "Instrument DataBase" folder beside the
            // project.
            service.AddNewIdb(service.OpenNy5Idb(md2Path));

            IdbFile added = Assert.Single(project.IdbFiles);
            Assert.True(File.Exists(folder.Combine("Instrument DataBase", "Ny5.idb3")));
            // Instrument 5 is found by its Number, not by list index; its one section must keep
            // base 60 and range 48 to 72 after conversion.
            PitchSection low = Assert.Single(added.Instruments.Single(i => i.Number == 5).PitchSections);
            Assert.Equal((60, 48, 72), (low.BasePitch, low.MinPitch, low.MaxPitch));
        }

        [Fact]
        public void SoundFontJoinsTheProjectAsAnIdbOfTheCurrentFormatWhoseSectionsSound()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny6DemoSetting());
            QMidiProjectService service = ServiceAccess.WithProject(project);
            // The project's "Instrument DataBase" folder is created before the conversion writes
            // into it.
            Directory.CreateDirectory(folder.Combine("Instrument DataBase"));
            // A one-preset SoundFont: TestSoundFont.Write gets 40, the names "Violin" and "Violin
            // C4", a 300-sample ramp at 22050 and the numbers 60, 48, 72, 100 and 300; the bank's
            // instrument at index 40 must then hold exactly one section.
            string sf2 = TestSoundFont.Write(folder.Combine("Strings.sf2"), 40, "Violin", "Violin C4", TestWave.Ramp(300), 22050, 60, 48, 72, 100, 300);
            var added = new List<IdbFile>();
            service.IdbFileAdded += (s, e) => added.AddRange(e.IdbFiles);

            // The add-IDB worker's DoWork and completion name UiService and MessageService, which cannot
            // load under Mono: AddIdbFile converts the .sf2 into the project's IDB folder and reads the bank
            // back, AddNewIdb adds it and raises IdbFileAdded.
            service.AddNewIdb(service.AddIdbFile(sf2));

            IdbFile idb = Assert.Single(project.IdbFiles);
            Assert.Equal(new[] { idb }, added);
            // the completion's CanAddIdb compares the bank's format with the program's
            Assert.Equal(QMidiProjectService.IdbFileFormatVersion, idb.FormatVersion);
            // The section's source wave is shaped by its original amplitude nodes before
            // rendering, as the existing comment below describes.
            PitchSection section = Assert.Single(idb.Instruments[40].PitchSections);
            // a note at the section's base pitch, half a second long, as the NY6 simulation worker renders it
            List<int> source = WavUtility.GenerateSamplesWithAmplitudeNodes(service.OpenWavFile(section.SourceFile.FilePath).Samples, section.OriginalAmplitudeNodes);
            // GetNy6SynWavSamples is invoked by name through ServiceAccess.Call with the section's
            // loop, mode, NY6 encoding, 11025 and a Simulation folder under the temp folder; its
            // result is cast to List<int>.
            var rendered = (List<int>)ServiceAccess.Call(service, "GetNy6SynWavSamples", source, section.SourceFile.SampleRate, section.SourceFile.FilePath,
                section.LoopRange, section.Mode, section.Ny6EncodeAlgorithm, 11025L, folder.Combine("Simulation"));
            // After the synthesize envelope is applied, at least one sample must be non-zero, so
            // the converted section really produces sound rather than silence.
            Assert.Contains(WavUtility.GenerateSamplesWithAmplitudeNodes(rendered, section.SynthesizeAmplitudeNodes), sample => sample != 0);
        }

        [Fact]
        public void DefaultIdbFilesBesideTheProgramOpenWithTheirSeries()
        {
            var service = new QMidiProjectService();
            // The banks are looked up in the Example folder under the test run's base directory,
            // one .idb3 per DefaultIdbType value, named after that value.
            string example = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Example");
            foreach (DefaultIdbType type in System.Enum.GetValues(typeof(DefaultIdbType)))
            {
                IdbFile idb = service.OpenNewIdbFile(Path.Combine(example, type + ".idb3"));

                Assert.NotNull(idb);
                // A name starting "NY5plus" must read as series NY5Plus and any other as an empty
                // series; a name containing "Compact" must read as ReducedMidi and any other as
                // Midi.
                Assert.Equal(type.ToString().StartsWith("NY5plus") ? "NY5Plus" : string.Empty, idb.IcSeries);
                Assert.Equal(type.ToString().Contains("Compact") ? IdbType.ReducedMidi : IdbType.Midi, idb.Type);
            }
            // The two compact NY5plus banks differ in their subpatch count, 2 and 4.
            Assert.Equal(2, service.OpenNewIdbFile(Path.Combine(example, "NY5plus_Compact_2SP.idb3")).Ny5PlusSubpatchCount);
            Assert.Equal(4, service.OpenNewIdbFile(Path.Combine(example, "NY5plus_Compact_4SP.idb3")).Ny5PlusSubpatchCount);
        }

        [Fact]
        public void Ny6DefaultIdbsLoadFromTheEmbeddedXml()
        {
            var service = new QMidiProjectService();
            // Only the three GM_ default types are loaded from the embedded XML here.
            foreach (DefaultIdbType type in new[] { DefaultIdbType.GM_LE, DefaultIdbType.GM_Vintage, DefaultIdbType.GM_Ultimate })
            {
                var idb = new IdbFile();
                // The initial Instruments list is kept so the test can show that LoadNy6DefaultIdb
                // replaces the list object instead of filling the old one.
                var before = idb.Instruments;

                service.LoadNy6DefaultIdb(idb, type);

                Assert.NotSame(before, idb.Instruments);
                Assert.NotNull(idb.Percussions);
            }
        }

        [Fact]
        public void MissingOrDamagedIdbOpensAsNothing()
        {
            using var folder = new TempFolder();
            string damaged = folder.Combine("Damaged.idb3");
            // The file has an .idb3 name but plain text content.
            File.WriteAllText(damaged, "IDB3 but not really");
            var service = new QMidiProjectService();

            // A path that does not exist and a damaged file both give null; the test would fail if
            // either threw.
            Assert.Null(service.OpenNewIdbFile(folder.Combine("Missing.idb3")));
            Assert.Null(service.OpenNewIdbFile(damaged));
        }

        [Fact]
        public void RemovingTheCurrentIdbLeavesNoCurrentIdb()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny7bcDemoSetting());
            var first = new IdbFile { FilePath = folder.Combine("A.idb3") };
            var second = new IdbFile { FilePath = folder.Combine("B.idb3") };
            project.IdbFiles.Add(first);
            project.IdbFiles.Add(second);
            // Setup is done on the project before the service is bound and the handlers attached,
            // so only RemoveIdb's events are counted.
            project.CurrentIdbFile = second;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            var removed = new List<IdbFile>();
            int currentChanged = 0;
            service.IdbFileRemoved += (s, e) => removed.AddRange(e.IdbFiles);
            service.CurrentIdbChanged += (s, e) => currentChanged++;

            // Removing the current bank must leave CurrentIdbFile null instead of picking the
            // remaining bank, raise IdbFileRemoved with it, raise CurrentIdbChanged exactly once
            // and mark the project dirty.
            service.RemoveIdb(second);

            Assert.Equal(new[] { first }, project.IdbFiles);
            Assert.Null(project.CurrentIdbFile);
            Assert.Equal(new[] { second }, removed);
            Assert.Equal(1, currentChanged);
            Assert.True(project.IsDirty);
        }

        [Fact]
        public void IdbFilesMoveUpAndDownAndTheTopOneStays()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny7bcDemoSetting());
            var a = new IdbFile { FilePath = folder.Combine("A.idb3") };
            var b = new IdbFile { FilePath = folder.Combine("B.idb3") };
            var c = new IdbFile { FilePath = folder.Combine("C.idb3") };
            project.IdbFiles.AddRange(new[] { a, b, c });
            QMidiProjectService service = ServiceAccess.WithProject(project);
            var moves = new List<string>();
            // Each move is recorded as "name:old>new" from the event's file and indices.
            service.IdbFileIndexChanged += (s, e) => moves.Add(e.IdbFile.FileName + ":" + e.OldIndex + ">" + e.NewIndex);

            // Moves take file paths, not objects; c goes from index 2 to 1, giving a, c, b.
            service.MoveUpIdbFile(new List<string> { c.FilePath });
            Assert.Equal(new[] { a, c, b }, project.IdbFiles);
            // a goes from index 0 to 1, giving c, a, b.
            service.MoveDownIdbFile(new List<string> { a.FilePath });
            Assert.Equal(new[] { c, a, b }, project.IdbFiles);
            // c is already at the top, so nothing moves and no event is raised; that is why only
            // two moves are recorded.
            service.MoveUpIdbFile(new List<string> { c.FilePath });
            Assert.Equal(new[] { c, a, b }, project.IdbFiles);

            Assert.Equal(new[] { "C.idb3:2>1", "A.idb3:0>1" }, moves);
        }

        [Fact]
        public void SettingTheCurrentIdbByNameTurnsVibratoOffForNy6()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny6DemoSetting());
            var a = new IdbFile { FilePath = folder.Combine("A.idb3") };
            var b = new IdbFile { FilePath = folder.Combine("B.idb3") };
            var instrument = new Instrument { Name = "Piano" };
            var section = new PitchSection { Name = "Piano_60" };
            // Vibrato starts enabled in a section of b; making b current under the NY6 setting
            // must switch it off.
            section.Vibrato.IsEnabled = true;
            instrument.PitchSections.Add(section);
            b.Instruments.Add(instrument);
            project.IdbFiles.AddRange(new[] { a, b });
            project.CurrentIdbFile = a;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            var current = new List<IdbFile>();
            service.CurrentIdbChanged += (s, e) => current.AddRange(e.IdbFiles);

            // An unknown name returns false and, as the single recorded event shows, raises no
            // CurrentIdbChanged.
            Assert.False(service.SetCurrentIdb("C.idb3"));
            Assert.True(service.SetCurrentIdb("B.idb3"));

            Assert.Same(b, project.CurrentIdbFile);
            Assert.Same(b, service.GetCurrentIdbFile());
            Assert.Equal(new[] { b }, current);
            Assert.False(section.Vibrato.IsEnabled);
        }

        [Fact]
        public void MergedIdbBringsItsWavesUnderFreeNamesAndReplacesSectionsWhenAsked()
        {
            using var folder = new TempFolder();
            // WithNewIdb yields a project whose current bank has a TempDirectory where its waves
            // live.
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            IdbFile current = project.CurrentIdbFile;
            // The current bank's own piano.wav is written into its temp directory and added
            // through AddWav; the section "own" on instrument 0 uses it.
            service.AddWav(new[] { TestWave.Write(Path.Combine(current.TempDirectory, "piano.wav"), 8000, TestWave.Ramp(100), 60) });
            var own = new PitchSection { Name = "own", SourceFile = current.SourceFiles[0], BasePitch = 60, MinPitch = 24, MaxPitch = 119 };
            current.Instruments[0].PitchSections.Add(own);

            string otherPath = folder.Combine("Other.idb3");
            IdbFile other = service.CreateNewIdbFile(otherPath);
            // The other bank's wave has the same file name, piano.wav, but different content (300
            // samples, base 64), so the merge must give it a new name.
            WavFile otherWav = service.OpenWavFile(TestWave.Write(folder.Combine("piano.wav"), 8000, TestWave.Ramp(300), 64));
            other.SourceFiles.Add(otherWav);
            other.Instruments[0].PitchSections.Add(new PitchSection { Name = "theirs", SourceFile = otherWav, BasePitch = 64, MinPitch = 24, MaxPitch = 119 });
            other.Instruments[40].PitchSections.Add(new PitchSection { Name = "violin", SourceFile = otherWav, BasePitch = 64, MinPitch = 24, MaxPitch = 119 });
            service.SaveNewIdbFile(other, otherPath);
            var asked = new List<Instrument>();
            // The handler answers every ReplaceTimbre question with Replace = true and records the
            // instrument it was asked about.
            service.ReplaceTimbre += (s, e) => { asked.Add(e.ReplaceInstrument); e.Replace = true; };

            // CombineIdb merges the reopened bank into the project's current bank.
            service.CombineIdb(service.OpenNewIdbFile(otherPath));

            // The clash is resolved by adding "_1" before the extension: the existing piano.wav
            // keeps its name, the incoming copy becomes piano_1.wav and is copied into the temp
            // directory.
            Assert.Equal(new[] { "piano.wav", "piano_1.wav" }, current.SourceFiles.Select(w => Path.GetFileName(w.FilePath)));
            Assert.True(File.Exists(Path.Combine(current.TempDirectory, "piano_1.wav")));
            // Only instrument 0, which has sections on both sides, prompts a question; instrument
            // 40 was empty and is filled without asking.
            Assert.Equal(new[] { current.Instruments[0] }, asked);
            // With Replace set to true, instrument 0's own sections are dropped, leaving only
            // "theirs".
            Assert.Equal(new[] { "theirs" }, current.Instruments[0].PitchSections.Select(p => p.Name));
            PitchSection violin = Assert.Single(current.Instruments[40].PitchSections);
            // A merged section points at the renamed copy in the current bank's temp directory,
            // not at the other bank's file.
            Assert.Equal(Path.Combine(current.TempDirectory, "piano_1.wav"), violin.SourceFile.FilePath);
            // Merging fills existing instruments, so the count stays at 128.
            Assert.Equal(128, current.Instruments.Count);
            Assert.True(project.IsDirty);
        }

        [Fact]
        public void MergedInstrumentsAndPercussionsAboveEveryCurrentNumberJoinInOrder()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            IdbFile current = project.CurrentIdbFile;
            // The current bank is cut to 10 instruments and 1 percussion, so every remaining entry
            // of a fresh bank has a higher number than any current one.
            current.Instruments.RemoveRange(10, current.Instruments.Count - 10);
            current.Percussions.RemoveRange(1, current.Percussions.Count - 1);
            IdbFile other = service.CreateNewIdbFile(folder.Combine("Other.idb3"));

            service.CombineIdb(other);

            // The merged numbers must equal the fresh bank's sequence, so the higher entries are
            // appended after the kept ones in their original order.
            Assert.Equal(other.Instruments.Select(i => i.Number), current.Instruments.Select(i => i.Number));
            Assert.Equal(other.Percussions.Select(p => p.Number), current.Percussions.Select(p => p.Number));
        }

        [Fact]
        public void IdbWhoseSourceEnvelopeStartsAtTheEndOfItsWaveOpens()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny7bcDemoSetting());
            QMidiProjectService service = ServiceAccess.WithProject(project);
            WavFile wav = service.OpenWavFile(TestWave.Write(folder.Combine("piano.wav"), 16000, TestWave.Ramp(800), 62));
            string path = folder.Combine("Late.idb3");
            IdbFile idb = service.CreateNewIdbFile(path);
            var section = new PitchSection { Name = "Piano_62", SourceFile = wav, BasePitch = 62, MinPitch = 50, MaxPitch = 70 };
            // The source envelope starts at abscissa 800, the length of the 800-sample wave, and
            // runs on to 900, past the wave's end.
            section.OriginalAmplitudeNodes.Add(new LineNode(800, 32767));
            section.OriginalAmplitudeNodes.Add(new LineNode(900, 0));
            idb.Instruments[0].PitchSections.Add(section);
            idb.SourceFiles.Add(wav);
            service.SaveNewIdbFile(idb, path);

            IdbFile read = service.OpenNewIdbFile(path);

            PitchSection opened = Assert.Single(read.Instruments[0].PitchSections);
            // The bank still opens, and the last node's abscissa comes back as 799, the wave's
            // last sample index.
            Assert.Equal(799, opened.OriginalAmplitudeNodes.Last().Abscissa);
        }

        [Fact]
        public void PatchListNamesEachUsedInstrumentPercussionAndSubpatch()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewProject(folder.Combine("Song.mpr3"), new Ny7bcDemoSetting());
            // A plain service not bound to the project creates the bank; a second service bound to
            // the project saves it and writes the list.
            var service = new QMidiProjectService();
            // The list is written beside the bank as Song.lst in "Instrument DataBase", named
            // after the bank file.
            IdbFile idb = service.CreateNewIdbFile(folder.Combine("Instrument DataBase", "Song.idb3"));
            WavFile wav = service.OpenWavFile(TestWave.Write(folder.Combine("piano.wav"), 8000, TestWave.Ramp(100), 60));
            idb.Instruments[0].PitchSections.Add(new PitchSection { Name = "Piano_48", SourceFile = wav });
            idb.Instruments[0].PitchSections.Add(new PitchSection { Name = "Piano_72", SourceFile = wav });
            idb.Percussions[38].Timbres.Add(new Timbre { Name = "Snare_38", SourceFile = wav });
            project.IdbFiles.Add(idb);
            project.CurrentIdbFile = idb;
            QMidiProjectService loaded = ServiceAccess.WithProject(project);
            loaded.SaveNewIdbFile(idb, idb.FilePath);

            // ConvertAllIdbPatchList writes the patch list for the project's banks.
            loaded.ConvertAllIdbPatchList();

            string[] lines = File.ReadAllLines(folder.Combine("Instrument DataBase", "Song.lst"));
            // Instrument entries read "number : name" with a three-digit number; each section then
            // gets one line per family, NY6 and NY7, ending in "Rom Size = N Words", and sections
            // are separated by a line of dashes. The 100-sample wave gives 100 words for Piano_48.
            Assert.Equal("000 : Acoustic_Grand_Piano", lines[1]);
            Assert.Equal("Piano_48  NY6 Rom Size = 100 Words", lines[3]);
            Assert.Equal("Piano_48  NY7 Rom Size = 100 Words", lines[4]);
            Assert.StartsWith("-----", lines[5]);
            Assert.StartsWith("Piano_72  NY6 Rom Size = ", lines[6]);
            Assert.Contains("038 : Acoustic_Snare", lines);
            Assert.Contains(lines, line => line.StartsWith("Snare_38  NY7 Rom Size = ") && line.EndsWith(" Words"));
            // Instrument 1 has no sections and is left out of the list.
            Assert.DoesNotContain(lines, line => line.Contains("Bright_Acoustic_Piano"));
        }

        [Fact]
        public void EncodeAlgorithmsAreMappedFromNy6ToNx1AndSavedAsANewIdb()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny6DemoSetting(), out QMidiProject project);
            IdbFile idb = project.CurrentIdbFile;
            WavFile wav = service.OpenWavFile(TestWave.Write(Path.Combine(idb.TempDirectory, "piano.wav"), 8000, TestWave.Ramp(100), 60));
            idb.SourceFiles.Add(wav);
            // Two sections with different NY6 head/tail pairs, on instruments 0 and 1.
            var adpcm = new PitchSection { Name = "a", SourceFile = wav, Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.ADPCM5, Tail = EncodeAlgorithm.PCM } };
            var pcm = new PitchSection { Name = "b", SourceFile = wav, Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.PCM } };
            idb.Instruments[0].PitchSections.Add(adpcm);
            idb.Instruments[1].PitchSections.Add(pcm);
            // The keys are new objects, only equal in value to the sections' algorithms, so the
            // mapping lookup relies on the algorithm types comparing by value.
            var toNx1 = new Dictionary<IEncodeAlgorithm, IEncodeAlgorithm>
            {
                { new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.ADPCM5, Tail = EncodeAlgorithm.PCM }, new NxpEncodeAlgorithm { Head = EncodeAlgorithm.M_LAW, Tail = EncodeAlgorithm.PCM } },
                { new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.PCM }, new NxpEncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.ADPCM4 } },
            };

            // GenerateMappingEncodeAlgorithm sets each section's NxpEncodeAlgorithm from the entry
            // matching its NY6 pair.
            service.GenerateMappingEncodeAlgorithm(idb, toNx1);

            Assert.Equal(new NxpEncodeAlgorithm { Head = EncodeAlgorithm.M_LAW, Tail = EncodeAlgorithm.PCM }, adpcm.NxpEncodeAlgorithm);
            Assert.Equal(new NxpEncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.ADPCM4 }, pcm.NxpEncodeAlgorithm);

            var ny6ToNy6 = new Dictionary<IEncodeAlgorithm, IEncodeAlgorithm>
            {
                { new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.ADPCM5, Tail = EncodeAlgorithm.PCM }, new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.ADPCM5 } },
            };
            var added = new List<IdbFile>();
            service.IdbFileAdded += (s, e) => added.AddRange(e.IdbFiles);
            string mappedPath = folder.Combine("Instrument DataBase", "Mapped.idb3");

            // SaveEncodeMappingIdbAs writes a mapped copy of the current bank to the path, appends
            // it to IdbFiles after the current bank and raises IdbFileAdded with it.
            service.SaveEncodeMappingIdbAs(ny6ToNy6, mappedPath);

            IdbFile mapped = Assert.Single(added);
            Assert.Equal(new[] { idb, mapped }, project.IdbFiles);
            Assert.Equal(new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.ADPCM5 }, mapped.Instruments[0].PitchSections[0].Ny6EncodeAlgorithm);
            // The current bank's own section keeps its original pair, so the mapping is applied
            // only to the copy.
            Assert.Equal(new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.ADPCM5, Tail = EncodeAlgorithm.PCM }, adpcm.Ny6EncodeAlgorithm);
            IdbFile read = service.OpenNewIdbFile(mappedPath);
            Assert.Equal(new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.ADPCM5 }, read.Instruments[0].PitchSections[0].Ny6EncodeAlgorithm);
            // The PCM/PCM pair has no entry in ny6ToNy6 and is saved unchanged.
            Assert.Equal(new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.PCM }, read.Instruments[1].PitchSections[0].Ny6EncodeAlgorithm);
        }

        [Fact]
        public void MappedIdbIsSavedWithTheDefaultChoiceWhenTheBanksFirstFamilyIsNotTheProjects()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            IdbFile idb = project.CurrentIdbFile;
            WavFile wav = service.OpenWavFile(TestWave.Write(Path.Combine(idb.TempDirectory, "piano.wav"), 8000, TestWave.Ramp(100), 60));
            idb.SourceFiles.Add(wav);
            idb.Instruments[0].PitchSections.Add(new PitchSection
            {
                Name = "a", SourceFile = wav,
                Ny6EncodeAlgorithm = new Ny6EncodeAlgorithm { Head = EncodeAlgorithm.ADPCM5, Tail = EncodeAlgorithm.PCM },
                Ny7EncodeAlgorithm = new Ny7EncodeAlgorithm { Head = EncodeAlgorithm.DPCM, Tail = EncodeAlgorithm.DPCM },
            });
            // The section carries both NY6 and NY7 algorithms, and GetEncodeAlgorithms lists the
            // families in the order NY6, NY7, while the project itself uses an NY7bc setting.
            Assert.Equal(new List<IcSeries> { IcSeries.NY6, IcSeries.NY7 }, service.GetEncodeAlgorithms(idb));
            // What the mapping dialog initialized with (these families, NY7, NY7) returns on OK untouched (its model
            // holds WPF commands and cannot load here): the NY7 pairs, each to the NY7 default, PCM + PCM.
            var pcm = new Ny7EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.PCM };
            // Both NY7 pairs, including PCM/PCM, which no section uses, map to the same PCM/PCM
            // instance.
            var byDefault = new Dictionary<IEncodeAlgorithm, IEncodeAlgorithm>
            {
                { new Ny7EncodeAlgorithm { Head = EncodeAlgorithm.DPCM, Tail = EncodeAlgorithm.DPCM }, pcm },
                { new Ny7EncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.PCM }, pcm },
            };
            string mappedPath = folder.Combine("Instrument DataBase", "Mapped.idb3");

            service.SaveEncodeMappingIdbAs(byDefault, mappedPath);

            // In the saved copy, the section's DPCM/DPCM pair becomes PCM/PCM.
            Assert.Equal(pcm, service.OpenNewIdbFile(mappedPath).Instruments[0].PitchSections[0].Ny7EncodeAlgorithm);
        }

        [Fact]
        public void MappedIdbKeepsAPercussionTimbreThatHasNoLoop()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            IdbFile idb = project.CurrentIdbFile;
            WavFile wav = service.OpenWavFile(TestWave.Write(Path.Combine(idb.TempDirectory, "snare.wav"), 8000, TestWave.Ramp(100), 38));
            idb.SourceFiles.Add(wav);
            // The timbre has only a name and a source, with no loop range set.
            idb.Percussions[38].Timbres.Add(new Timbre { Name = "snare", SourceFile = wav });
            var added = new List<IdbFile>();
            service.IdbFileAdded += (s, e) => added.AddRange(e.IdbFiles);

            // An empty mapping changes no algorithm, but the copy must still be written and added
            // with its percussion timbre intact.
            service.SaveEncodeMappingIdbAs(new Dictionary<IEncodeAlgorithm, IEncodeAlgorithm>(), folder.Combine("Instrument DataBase", "Mapped.idb3"));

            Assert.Equal("snare", Assert.Single(Assert.Single(added).Percussions[38].Timbres).Name);
        }
    }
}
