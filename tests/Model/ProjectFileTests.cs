/*
 * Checks creating, saving and opening projects by calling the steps that the service's new, open,
 * save and conversion workers run, several of them by name through ServiceAccess.Call. Other tests
 * feed the workers' completion handlers failed results. The save-then-open round trips compare the
 * MprFile read back, and the demo settings that ConvertDemoSetting rebuilds from it, with what was
 * saved. Further tests cover converting an NY5 .idb, the parts of an NY8L project, the legacy
 * ProjectData XML and how an out-of-range NX1 clock is read back.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using QMelody.Ui.Model.Instrument;
using QMelody.Ui.Service;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Jobs 5-7: new project, open (.mpr3 and the legacy ProjectData XML) and save, through the steps
    /// that the project service's new/open/save workers run.
    /// </summary>
    [Collection("Model")]
    public class ProjectFileTests
    {
        /// <summary>
        /// An NY7 project as DialogService.NewProject2 builds it.
        /// </summary>
        private static QMidiProject NewNy7Project(string mprFilePath)
        {
            // NY7A is added before NY7BC, and the saved DemoConfigs keep that order, as the
            // new-project test checks.
            var project = new QMidiProject(mprFilePath);
            var ny7a = new Ny7aDemoSetting();
            var ny7bc = new Ny7bcDemoSetting();
            project.DemoSettings.Add(ny7a);
            project.DemoSettings.Add(ny7bc);
            project.DemoSettings.Current = ny7bc;
            return project;
        }

        [Fact]
        public void NewProjectWritesANewGeneralMidiIdbAndTheProjectFileThatNamesIt()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewNy7Project(folder.Combine("Song", "Song.mpr3"));
            string idbPath = folder.Combine("Song", "Instrument DataBase", "Song.idb3");
            var service = new QMidiProjectService();

            // the new-project worker's steps for a new IDB
            IdbFile idb = service.CreateNewIdbFile(idbPath);
            // WriteIdbFileInfo takes the current demo setting, here NY7BC, and stamps the IDB with
            // the series NY7, as checked below.
            service.WriteIdbFileInfo(project.DemoSettings.Current, idb, null);
            // The IDB is registered and made current before the project file is written, so the
            // saved file lists it as its current config.
            project.IdbFiles.Add(idb);
            project.CurrentIdbFile = idb;
            // SaveNewIdbFile writes the IDB itself; SaveNewMprFileAs then writes the project file,
            // which only names it.
            service.SaveNewIdbFile(idb, idbPath);
            ServiceAccess.Call(service, "SaveNewMprFileAs", project, project.FilePath);

            Assert.Equal("NY7", idb.IcSeries);
            // Reading the IDB back gives 128 instruments and 128 percussions, both indexed by
            // number and carrying General MIDI names.
            IdbFile read = service.OpenNewIdbFile(idbPath);
            Assert.NotNull(read);
            Assert.Equal(128, read.Instruments.Count);
            Assert.Equal("Acoustic_Grand_Piano", read.Instruments[0].Name);
            Assert.Equal(127, read.Instruments[127].Number);
            Assert.Equal("Gunshot", read.Instruments[127].Name);
            Assert.Equal(128, read.Percussions.Count);
            Assert.Equal("Acoustic_Bass_Drum", read.Percussions[35].Name);

            // MprFileReader reads the project file directly; the demo configs come back in the
            // order they were added, with NY7BC current.
            MprFile mpr = new MprFileReader().Read(project.FilePath);
            Assert.Equal(new[] { "NY7A", "NY7BC" }, mpr.DemoConfigs.Select(c => c.Name));
            Assert.Equal("NY7BC", mpr.DemoConfigs.Current.Name);
            IdbFileConfig config = Assert.Single(mpr.IdbFileConfigs);
            // The config is named by the IDB's file name alone and holds the same 128 instruments.
            Assert.Equal("Song.idb3", config.Name);
            Assert.Same(config, mpr.IdbFileConfigs.Current);
            Assert.Equal(128, config.Instruments.Count);
        }

        [Fact]
        public void NewProjectWhoseWorkerFailsReportsTheErrorAndEndsTheProgress()
        {
            var service = new QMidiProjectService();
            ProjectEventArgs loaded = null;
            int ended = 0;
            service.ProjectLoaded += (s, e) => loaded = e;
            service.ProcessEnd += (s, e) => ended++;

            // the new-project worker threw, say while it opened the chosen IDB
            ServiceAccess.Call(service, "NewProjectBackgroundWorker_RunWorkerCompleted", null,
                new RunWorkerCompletedEventArgs(null, new IOException("The IDB is locked."), false));

            // A failed worker still raises ProjectLoaded, with no project and the exception's
            // message as the only message, and it ends the progress with a single ProcessEnd.
            Assert.Null(loaded.Project);
            Assert.Equal("The IDB is locked.", Assert.Single(loaded.Messages).Description);
            Assert.Equal(1, ended);
        }

        [Fact]
        public void SavedProjectOpensWithItsDemoSettingsCurrentIdbAndSubpatchTimes()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            // Every field set here must come back through ConvertDemoSetting for the Equals check
            // below to hold.
            var nx1 = new Nx1DemoSetting
            {
                Nx1IcBody = Nx1IcBody.NX13FS51A,
                Volume = 3,
                HighClockFrequency = 32000000,
                SampleRate = 16000,
                ChannelCount = 12,
                EnableShiftPitch = true,
                ShiftSemitone = 2,
            };
            var ny6 = new Ny6DemoSetting { Volume = 2, NoiseFilter = true, SystemClock = 1000000.0 };
            project.DemoSettings.Add(nx1);
            project.DemoSettings.Add(ny6);
            project.DemoSettings.Current = ny6;
            // The first IDB is empty and only the second is current, so the read-back must keep
            // both in order and still pick the right current one.
            var first = new IdbFile { FilePath = folder.Combine("Instrument DataBase", "A.idb3") };
            var second = new IdbFile { FilePath = folder.Combine("Instrument DataBase", "B.idb3") };
            var piano = new Instrument { Name = "Piano", Number = 0 };
            // The section's SynthesizeWavTime is stored as the subpatch config's SynthesizeTime.
            piano.PitchSections.Add(new PitchSection { Name = "Piano_C4", SynthesizeWavTime = 1.5 });
            second.Instruments.Add(piano);
            project.IdbFiles.Add(first);
            project.IdbFiles.Add(second);
            project.CurrentIdbFile = second;
            var service = new QMidiProjectService();

            ServiceAccess.Call(service, "SaveNewMprFileAs", project, project.FilePath);
            var mpr = (MprFile)ServiceAccess.Call(service, "OpenNewMprFile", project.FilePath);

            // A file that was just saved carries matching revision and format versions.
            Assert.Equal(mpr.RevisionVersion, mpr.FormatVersion);
            // ConvertDemoSetting rebuilds each config against the file's format version, and the
            // results follow the order in which the settings were added.
            var settings = mpr.DemoConfigs.Select(c => (IDemoSetting)ServiceAccess.Call(service, "ConvertDemoSetting", c, mpr.FormatVersion)).ToList();
            Assert.Equal(2, settings.Count);
            Assert.True(nx1.Equals(settings[0]));
            Assert.True(ny6.Equals(settings[1]));
            Assert.Equal(ny6.Name, mpr.DemoConfigs.Current.Name);
            Assert.Equal(new[] { "A.idb3", "B.idb3" }, mpr.IdbFileConfigs.Select(c => c.Name));
            Assert.Equal("B.idb3", mpr.IdbFileConfigs.Current.Name);
            SubpatchConfig subpatch = Assert.Single(Assert.Single(mpr.IdbFileConfigs.Current.Instruments).SubpatchConfigs);
            Assert.Equal("Piano_C4", subpatch.Name);
            Assert.Equal(1.5, subpatch.SynthesizeTime);
        }

        [Fact]
        public void FailedOpenLeavesTheOpenProjectsChangesUnsaved()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewNy7Project(folder.Combine("Song.mpr3"));
            QMidiProjectService service = ServiceAccess.WithProject(project);
            // The dirty flag is set by hand, as if the open project had unsaved edits.
            project.IsDirty = true;

            // Complete hands the open handler a result that carries only an exception.
            ServiceAccess.Complete(service, "OpenProjectBackgroundWorker_RunWorkerCompleted", new ProjectEventArgs { Exception = new IOException() });

            Assert.True(project.IsDirty);
        }

        [Fact]
        public void FailedSaveLeavesTheProjectsChangesUnsaved()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewNy7Project(folder.Combine("Song.mpr3"));
            QMidiProjectService service = ServiceAccess.WithProject(project);
            project.IsDirty = true;
            ProjectEventArgs saved = null;
            service.ProjectSaved += (s, e) => saved = e;

            // what SaveProjectBackgroundWorker_DoWork hands on when a copy into the project folder throws
            ServiceAccess.Complete(service, "SaveProjectBackgroundWorker_RunWorkerCompleted", new IOException("The folder is read-only."));

            // The saved event carries the exception, and the project stays dirty, so its edits
            // still count as unsaved.
            Assert.Equal("The folder is read-only.", saved.Exception.Message);
            Assert.True(project.IsDirty);
        }

        [Fact]
        public void OldProjectConversionThatThrowsEndsTheProgress()
        {
            using var folder = new TempFolder();
            QMidiProject project = NewNy7Project(folder.Combine("Song.mpr3"));
            QMidiProjectService service = ServiceAccess.WithProject(project);
            int loaded = 0;
            int ended = 0;
            service.ProjectLoaded += (s, e) => loaded++;
            service.ProcessEnd += (s, e) => ended++;

            // the old-project conversion worker threw, say while it read an unreadable .mpj
            ServiceAccess.Call(service, "ConvertNy5ProjectBackgroundWorker_RunWorkerCompleted", null,
                new RunWorkerCompletedEventArgs(null, new IOException("The old project cannot be read."), false));

            // A failed conversion raises no ProjectLoaded at all, unlike the failed new-project
            // case, yet it still ends the progress once.
            Assert.Equal(0, loaded);
            Assert.Equal(1, ended);
        }

        [Fact]
        public void Ny5BankConvertedBesideItKeepsTheWavesThatWereInItsFolder()
        {
            using var folder = new TempFolder();
            string idbPath = folder.Combine("Bank", "Song.idb");
            // The wave sits next to the .idb, and the conversion must leave it where it is.
            string wavPath = TestWave.Write(folder.Combine("Bank", "lead.wav"), 16000, TestWave.Ramp(100));
            // IdbService writes an NY5 bank holding the lead and the kick from
            // IdbTests.AddLeadAndKick; the callback ignores its result.
            new IdbService().SaveIdbFile((ok, message) => { }, 0, Melody.IdbTests.AddLeadAndKick(new IdbModel()), idbPath);
            QMidiProjectService service = ServiceAccess.WithProject(NewNy7Project(folder.Combine("Song.mpr3")));

            // ConvertNy5IdbToIdb3 reports true and writes Song.idb3 beside Song.idb in the same
            // folder.
            Assert.True((bool)ServiceAccess.Call(service, "ConvertNy5IdbToIdb3", idbPath));

            Assert.True(File.Exists(folder.Combine("Bank", "Song.idb3")));
            Assert.True(File.Exists(wavPath));
        }

        [Fact]
        public void Ny8LProjectKeepsItsOscillatorTonesEnvelopesAndInstrumentWaves()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            // Tone1 and Tone2 get different values, so a mix-up between them would show in the
            // read-back.
            var ny8L = new Ny8LDemoSetting { Oscillator = Ny8LOscillator.Osc_250000, Tone1 = Ny8LTonePatchPoint.Point_16, Tone2 = Ny8LTonePatchPoint.Point_8 };
            project.DemoSettings.Add(ny8L);
            project.DemoSettings.Current = ny8L;
            // An envelope file and an instrument wave are added, and no IDB at all.
            project.EnvFiles.Add(new EnvFile { FilePath = folder.Combine("Env", "soft.env") });
            project.InsFiles.Add(new WavFile { FilePath = folder.Combine("InstrumentFile", "bell.wav"), BasePitch = 67 });
            var service = new QMidiProjectService();

            ServiceAccess.Call(service, "SaveNewMprFileAs", project, project.FilePath);
            var mpr = (MprFile)ServiceAccess.Call(service, "OpenNewMprFile", project.FilePath);
            var setting = (Ny8LDemoSetting)ServiceAccess.Call(service, "ConvertDemoSetting", Assert.Single(mpr.DemoConfigs), mpr.FormatVersion);

            Assert.Equal((Ny8LOscillator.Osc_250000, Ny8LTonePatchPoint.Point_16, Ny8LTonePatchPoint.Point_8), (setting.Oscillator, setting.Tone1, setting.Tone2));
            // Both files come back named by file name only, the instrument wave keeps base pitch
            // 67, and with no IDB added there are no IDB configs.
            Assert.Equal("soft.env", Assert.Single(mpr.EnvelpoeFiles).Name);
            InstrumentFile instrumentFile = Assert.Single(mpr.InstrumentFiles);
            Assert.Equal(("bell.wav", 67), (instrumentFile.Name, instrumentFile.BasePitch));
            Assert.Empty(mpr.IdbFileConfigs);
        }

        [Fact]
        public void LegacyProjectDataXmlGivesItsFilesAndConvertSettings()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Old.mpr");
            File.WriteAllText(path,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<ProjectData>\n" +
                "  <ToolInfo>Q-MIDI4.10\t150101\t00</ToolInfo>\n" +
                "  <IdbFile>Old.idb</IdbFile>\n" +
                "  <IdbFiles><string>A.idb3</string><string>B.idb3</string></IdbFiles>\n" +
                "  <MidiFile><string>one.mid</string><string>two.mid</string></MidiFile>\n" +
                "  <DataSetting>\n" +
                "    <ChipSeries>NY7B_C</ChipSeries>\n" +
                "    <VoiceOutputMode>Push_Pull</VoiceOutputMode>\n" +
                "    <SysClock>4000000</SysClock>\n" +
                "    <TimeBase>0.5</TimeBase>\n" +
                "    <DynamicAllocation>Enable</DynamicAllocation>\n" +
                "    <GainIndex>3</GainIndex>\n" +
                "    <InitialVolume>5</InitialVolume>\n" +
                "    <NoiseFilter>true</NoiseFilter>\n" +
                "    <PwmCurrent>Ultra</PwmCurrent>\n" +
                "  </DataSetting>\n" +
                "</ProjectData>\n");
            var service = new QMidiProjectService();

            // OpenMprFile reads the legacy XML into a ProjectData, not into an MprFile.
            var data = (ProjectData)ServiceAccess.Call(service, "OpenMprFile", path);

            Assert.Equal("Old.idb", data.IdbFile);
            Assert.Equal(new[] { "A.idb3", "B.idb3" }, data.IdbFiles);
            Assert.Equal(new[] { "one.mid", "two.mid" }, data.MidiFile);
            Assert.Equal(ChipSeriesEnum.NY7B_C, data.DataSetting.ChipSeries);
            // Push_Pull in the XML maps to PushPull, and Enable maps to true.
            Assert.Equal(VoiceOutputModeEnum.PushPull, data.DataSetting.VoiceOutputMode);
            Assert.Equal(4000000, data.DataSetting.SysClock);
            Assert.Equal(0.5, data.DataSetting.TimeBase);
            Assert.True(data.DataSetting.DynamicAllocation);
            Assert.Equal(3, data.DataSetting.GainIndex);
            Assert.Equal(5, data.DataSetting.InitialVolume);
            Assert.True(data.DataSetting.NoiseFilter);
            Assert.Equal(PwmCurrentType.Ultra, data.DataSetting.PwmCurrent);
        }

        /// <summary>
        /// An NX1 clock saved outside its body's clocks comes back as that body's highest: 24000000
        /// on NX13FS51A opens as 48000000, and 48000000 on NX11FS22B opens as 40000000.
        /// </summary>
        [Theory]
        [InlineData(Nx1IcBody.NX13FS51A, 24000000, 48000000)]
        [InlineData(Nx1IcBody.NX11FS22B, 48000000, 40000000)]
        public void OpenedNx1ClockOutsideItsBodysClocksBecomesTheBodysHighest(Nx1IcBody body, double saved, double opened)
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var nx1 = new Nx1DemoSetting { Nx1IcBody = body, HighClockFrequency = saved };
            project.DemoSettings.Add(nx1);
            project.DemoSettings.Current = nx1;
            var service = new QMidiProjectService();

            // Save, read and convert run as in the round trip above, and only the clock is
            // checked.
            ServiceAccess.Call(service, "SaveNewMprFileAs", project, project.FilePath);
            var mpr = (MprFile)ServiceAccess.Call(service, "OpenNewMprFile", project.FilePath);
            var setting = (Nx1DemoSetting)ServiceAccess.Call(service, "ConvertDemoSetting", Assert.Single(mpr.DemoConfigs), mpr.FormatVersion);

            Assert.Equal(opened, setting.HighClockFrequency);
        }
    }
}
