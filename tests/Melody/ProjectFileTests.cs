/*
 * Tests creating, opening, saving and closing a project through UiDataService, and writing and
 * reading .mpj2 files with Mpj2File. NewProjectInfo and Write produce a minimal project file,
 * which tests then read back directly or open through OpenProject. The checks cover the series,
 * convert settings, MIDI tracks, IDB banks and source files. The file stores paths relative to the
 * project and reading restores them as full paths. Elements a file leaves out get defaults, and
 * files that cannot be opened are refused with one message.
 */
namespace Q_Midi.Tests.Melody
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using Q_Midi.Tests.Model;
    using QMelody.Ui.Data.Audio;
    using QMelody.Ui.Data.Convert;
    using QMelody.Ui.Data.Envelope;
    using QMelody.Ui.Data.Idb;
    using QMelody.Ui.Data.Midi;
    using QMelody.Ui.Data.Track;
    using QMelody.Ui.Data.Version;
    using QMelody.Ui.Enum;
    using QMelody.Ui.File.Mpj2Project;
    using QMelody.Ui.Infomation;
    using QMelody.Ui.Model.Audio;
    using QMelody.Ui.Model.Project;
    using QMelody.Ui.Service;
    using Xunit;

    /// <summary>
    /// Jobs 63-65: new, open and save a QMelody project (.mpj2) through UiDataService and Mpj2File.
    /// </summary>
    public class ProjectFileTests
    {
        private static Mpj2FileInfo NewProjectInfo(string path, IcSeries ic)
        {
            // Tool name "QMelody-ui" and version 1.1.0.2012 are written here, and the round-trip
            // test reads the name back.
            return new Mpj2FileInfo
            {
                FilePath = path,
                IcSeries = ic,
                ToolVersion = new VersionData { Name = "QMelody-ui", Version = new Version(1, 1, 0, 2012) },
                DllVersion = new VersionData { Name = "QMelody.Ui", Version = new Version(1, 1, 0, 2012) },
            };
        }

        private static string Write(Mpj2FileInfo info)
        {
            string message = string.Empty;
            // A failed write fails the test with the writer's message. The returned text lets
            // tests inspect how paths are stored.
            Assert.True(new Mpj2File().Write(m => message = m, info), message);
            return File.ReadAllText(info.FilePath);
        }

        [Fact]
        public void NewProjectMakesItsFolderAndANewCurrentIdbOfGeneralMidiPatches()
        {
            using var folder = new TempFolder();
            var service = new UiDataService();

            service.CreativeNewProject((ok, message) => { }, this, new NewProjectInfo
            {
                ProjectName = "Song",
                LocationPath = folder.Path,
                IcSeries = IcSeries.Ny5B5C,
                IdbSource = IdbSourceType.New,
                IsCreateIdbList = true,
            });

            // the .mpj2 itself is written by SaveProject, whose tool version comes from the entry
            // assembly (the program; the test host has none): Mpj2File is tested below
            Assert.Equal(folder.Combine("Song", "Song.mpj2"), service.ProjectPath);
            // The destination is Song.md2 beside the project file, in the new "Song" folder.
            Assert.Equal(folder.Combine("Song", "Song.md2"), ((Ny5BcProjectSettingModel)service.ProjectSetting).DestinationPath);
            var idb = Assert.Single(service.IdbList);
            Assert.True(idb.IsCurrent);
            // The bank goes into an "Instrument DataBase" folder and takes the project's name.
            Assert.Equal(folder.Combine("Song", "Instrument DataBase", "Song.idb"), idb.FilePath);

            // what was written to disk is read back into the model
            idb.Timbres.Clear();
            idb.Percussion.Clear();
            bool reloaded = false;
            service.ReloadIdbFile((ok, message) => reloaded = ok, this, idb.FilePath);
            Assert.True(reloaded);
            Assert.Equal(128, idb.Timbres.Count);
            Assert.Equal("Acoustic Grand Piano", idb.Timbres[0].Name);
            Assert.Equal("Gunshot", idb.Timbres[127].Name);
            Assert.Equal(128, idb.Percussion.Count);
            // Percussion is a 128-entry list indexed from 0, so entry 35 is checked here.
            Assert.Equal("Acoustic Bass Drum", idb.Percussion[35].Name);
        }

        [Fact]
        public void OpenMpj2RestoresTheSeriesAndConvertSettingsBesideTheProject()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Song.mpj2");
            var info = NewProjectInfo(path, IcSeries.Ny5B5C);
            // The stored destination points elsewhere, but opening replaces it with Song.md2
            // beside the project, as checked below.
            info.ConvertInformation.Add(new Ny5BcConvertData { IsAdSrSmooth = false, TimeBase = TimeBaseType.Ms4096, DestinationPath = "/elsewhere/x.md2" });
            Write(info);
            var service = new UiDataService();
            int changed = 0;
            service.ChangeProjectSource += sender => changed++;
            bool fine = false;

            bool opened = service.OpenProject((ok, messages) => fine = ok, this, path);

            Assert.True(opened);
            Assert.True(fine);
            // ChangeProjectSource is raised exactly once for a successful open.
            Assert.Equal(1, changed);
            Assert.Equal(path, service.ProjectPath);
            Assert.Equal(IcSeries.Ny5B5C, service.IcSeries);
            // A freshly opened project is not dirty.
            Assert.False(service.IsProjectDirty);
            var setting = Assert.IsType<Ny5BcProjectSettingModel>(service.ProjectSetting);
            Assert.False(setting.IsAdSrSmooth);
            Assert.Equal(TimeBaseType.Ms4096, setting.TimeBase);
            Assert.Equal(folder.Combine("Song.md2"), setting.DestinationPath);

            // Closing clears the project path to empty and removes every project setting.
            service.CloseProject();
            Assert.Equal(string.Empty, service.ProjectPath);
            Assert.Empty(service.ProjectSettingDictionary);
        }

        [Fact]
        public void OpenProjectTakesTheExtensionInAnyCaseAsTheStartDoes()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("SONG.MPJ2");
            Write(NewProjectInfo(path, IcSeries.Ny5B5C));
            var service = new UiDataService();

            // The upper-case extension maps to the same project type as lower case, and opening
            // succeeds.
            Assert.Equal(ProjectFileType.Mpj2, service.ConvertToProjectType(Path.GetExtension(path)));
            Assert.True(service.OpenProject((ok, messages) => { }, this, path));
            Assert.Equal(path, service.ProjectPath);
        }

        [Fact]
        public void OpenProjectRefusesWhatItCannotRead()
        {
            using var folder = new TempFolder();
            var service = new UiDataService();
            List<string> messages = null;
            bool fine = true;
            Action<bool, List<string>> report = (ok, m) => { fine = ok; messages = m; };

            // The refusals are checked in order: unknown extension, missing file, format major
            // version 2, and a series the service does not support. Each one reports a single
            // message.
            Assert.False(service.OpenProject(report, this, folder.Combine("Song.txt")));
            Assert.Equal("Extension is not support", Assert.Single(messages));

            Assert.False(service.OpenProject(report, this, folder.Combine("Missing.mpj2")));
            Assert.Equal("Project file is not exist!", Assert.Single(messages));
            // A failed open leaves no project path behind.
            Assert.Equal(string.Empty, service.ProjectPath);

            string newer = folder.Combine("Newer.mpj2");
            File.WriteAllText(newer, "<MpjProject><FormatVersion Major=\"2\" Minor=\"00\" Build=\"0\" Revision=\"0\" /></MpjProject>");
            Assert.False(service.OpenProject(report, this, newer));
            Assert.Equal("Project file is not support!", Assert.Single(messages));

            string ny5A = folder.Combine("Ny5A.mpj2");
            Write(NewProjectInfo(ny5A, IcSeries.Ny5A));
            // Here the refusal is read from the callback's flag, not from the return value.
            service.OpenProject(report, this, ny5A);
            Assert.False(fine);
            Assert.Equal("Project is not support.", Assert.Single(messages));
        }

        [Fact]
        public void Mpj2KeepsMidiTrackIdbAndSourceSettingsWithPathsRelativeToTheProject()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Song.mpj2");
            var info = NewProjectInfo(path, IcSeries.Ny5B5C);
            info.ConvertInformation.Add(new Ny5BcConvertData { IsAdSrSmooth = false, TimeBase = TimeBaseType.Ms1024 });
            // Two used tracks give OutputChannelCount 2 on reading. PatchDataList is keyed by the
            // track number.
            var tracks = new Ny5BcTrackConfigData { UsedTrackList = new List<int> { 1, 3 } };
            tracks.PatchDataList.Add(1, new List<TrackPatchData> { new TrackPatchData { Type = PatchType.Timbre, OriginalPatchId = 0, ChangePatchId = 5 } });
            tracks.PatchDataList.Add(3, new List<TrackPatchData> { new TrackPatchData { Type = PatchType.Percussion, OriginalPatchId = 36, ChangePatchId = 38 } });
            info.MidiInformation.Add(new MidiData
            {
                FilePath = folder.Combine("MIDI", "a.mid"),
                IsSelected = false,
                IsTempoMessage = false,
                TrackDataList = new List<ITrackConfigData> { tracks },
            });
            info.IdbInformation.Add(IcSeries.Ny5B5C, new List<IdbData>
            {
                new IdbData { FilePath = folder.Combine("Instrument DataBase", "a.idb"), IsCurrent = false },
                new IdbData { FilePath = folder.Combine("Instrument DataBase", "b.idb"), IsCurrent = true },
            });
            info.AudioInformation.Add(new AudioData { FilePath = folder.Combine("Audio", "x.wav") });
            info.EnvelopeInformation.Add(new EnvelopeData { FilePath = folder.Combine("Envelope", "e.env") });

            string text = Write(info);
            string message = string.Empty;
            var read = (Mpj2FileInfo)new Mpj2File().Read(m => message = m, path);

            // The temp folder's path never appears in the file, while the bank's path relative to
            // the project does.
            Assert.DoesNotContain(folder.Path, text);
            Assert.Contains(Path.Combine("Instrument DataBase", "b.idb"), text);
            Assert.Equal(IcSeries.Ny5B5C, read.IcSeries);
            Assert.Equal("QMelody-ui", read.ToolVersion.Name);
            var convert = Assert.IsType<Ny5BcConvertData>(Assert.Single(read.ConvertInformation));
            Assert.False(convert.IsAdSrSmooth);
            Assert.Equal(TimeBaseType.Ms1024, convert.TimeBase);
            var midi = Assert.Single(read.MidiInformation);
            Assert.Equal(folder.Combine("MIDI", "a.mid"), midi.FilePath);
            Assert.False(midi.IsSelected);
            Assert.False(midi.IsTempoMessage);
            Assert.Equal(2, midi.OutputChannelCount);
            var readTracks = Assert.IsType<Ny5BcTrackConfigData>(Assert.Single(midi.TrackDataList));
            Assert.Equal(new[] { 1, 3 }, readTracks.UsedTrackList);
            var timbre = Assert.Single(readTracks.PatchDataList[1]);
            Assert.Equal((PatchType.Timbre, 0, 5), (timbre.Type, timbre.OriginalPatchId, timbre.ChangePatchId));
            var drum = Assert.Single(readTracks.PatchDataList[3]);
            Assert.Equal((PatchType.Percussion, 36, 38), (drum.Type, drum.OriginalPatchId, drum.ChangePatchId));
            var idbs = read.IdbInformation[IcSeries.Ny5B5C];
            // Both banks come back as full paths, in order, and only b.idb is current.
            Assert.Equal(new[] { folder.Combine("Instrument DataBase", "a.idb"), folder.Combine("Instrument DataBase", "b.idb") }, idbs.Select(i => i.FilePath));
            Assert.Equal(new[] { false, true }, idbs.Select(i => i.IsCurrent));
            Assert.Equal(folder.Combine("Audio", "x.wav"), Assert.Single(read.AudioInformation).FilePath);
            Assert.Equal(folder.Combine("Envelope", "e.env"), Assert.Single(read.EnvelopeInformation).FilePath);
        }

        [Fact]
        public void Mpj2ReaderFillsWhatAProjectLeavesOutAndUsesAtMostFourTracks()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Song.mpj2");
            // This handwritten format-1 project has no tool version, convert values, MIDI flags or
            // IDB group. It lists five used tracks, 0 to 4, and gives a path with a forward slash.
            File.WriteAllText(path,
                "<MpjProject><FormatVersion Major=\"1\" Minor=\"00\" Build=\"0\" Revision=\"0\" />" +
                "<ConvertGroup><ConvertConfig Name=\"NY5BC\" /></ConvertGroup>" +
                "<MidiFileGroup><MidiFile Name=\"a.mid\" Path=\"MIDI/a.mid\"><TrackConfigGroup><TrackConfig Name=\"NY5BC\"><TrackUsedList>" +
                "<Track Index=\"0\" /><Track Index=\"1\" /><Track Index=\"2\" /><Track Index=\"3\" /><Track Index=\"4\" />" +
                "</TrackUsedList></TrackConfig></TrackConfigGroup></MidiFile></MidiFileGroup></MpjProject>");

            var read = (Mpj2FileInfo)new Mpj2File().Read(m => { }, path);

            Assert.Equal(IcSeries.Ny5B5C, read.IcSeries);
            // A file without a tool version reads back as null.
            Assert.Null(read.ToolVersion);
            var convert = Assert.IsType<Ny5BcConvertData>(Assert.Single(read.ConvertInformation));
            Assert.True(convert.IsAdSrSmooth);
            // The defaults filled in are smoothing on and TimeBase Ms2048 for the convert
            // settings, and selected with tempo messages for the MIDI file.
            Assert.Equal(TimeBaseType.Ms2048, convert.TimeBase);
            var midi = Assert.Single(read.MidiInformation);
            Assert.Equal(folder.Combine("MIDI", "a.mid"), midi.FilePath);
            Assert.True(midi.IsSelected);
            Assert.True(midi.IsTempoMessage);
            // Five used tracks are cut to four output channels.
            Assert.Equal(4, midi.OutputChannelCount);
            Assert.Empty(read.IdbInformation);
        }

        [Fact]
        public void ProjectWhoseFileIsNotWrittenStaysUnsaved()
        {
            using var folder = new TempFolder();
            var service = new UiDataService();
            service.CreativeNewProject((ok, message) => { }, this, new NewProjectInfo { ProjectName = "Song", LocationPath = folder.Path, IcSeries = IcSeries.Ny2C });
            // The project is marked dirty so that the failed save below can be seen to leave it
            // dirty.
            service.ProjectDirty(this);
            // a folder of the project's name sits where the project file goes
            string path = folder.Combine("Taken", "Song.mpj2");
            // A directory sits at the file's path, so the file cannot be written there.
            Directory.CreateDirectory(path);
            bool saved = true;

            service.SaveProject((ok, message) => saved = ok, this, path);

            Assert.False(saved);
            Assert.True(service.IsProjectDirty);
        }

        /// <summary>
        /// A MIDI file of the project as AddMidiFiles reads it. MidiModel's constructor makes its mark
        /// collection, whose item type holds a WPF Brush that Mono cannot load, so it is made without it.
        /// </summary>
        private static MidiModel Midi(string path)
        {
            // GetUninitializedObject skips every constructor, so fields not set below stay at
            // their defaults.
            var midi = (MidiModel)FormatterServices.GetUninitializedObject(typeof(MidiModel));
            midi.FilePath = path;
            // The MIDI data is loaded from the file at path.
            midi.DataBase = new Nyquest.Audio.Midi.NormalMidiFile(path);
            return midi;
        }

        [Fact]
        public void SaveKeepsTwoMidiFilesOfOneNameFromTwoFolders()
        {
            using var folder = new TempFolder();
            var service = new UiDataService();
            service.CreativeNewProject((ok, message) => { }, this, new NewProjectInfo { ProjectName = "Song", LocationPath = folder.Path, IcSeries = IcSeries.Ny2C });
            // Both files are named a.mid but come from different folders and hold different notes,
            // so a name clash would lose one of them.
            var first = Midi(TestMidi.Write(folder.Combine("One", "a.mid"), 1, 5, (60, 0, 480)));
            var second = Midi(TestMidi.Write(folder.Combine("Two", "a.mid"), 1, 7, (72, 0, 960)));
            service.MidiList.Add(first);
            service.MidiList.Add(second);

            // Saving copies each MIDI file into the project's MIDI folder and updates FilePath to
            // the copy.
            service.SaveProject((ok, message) => { }, this, service.ProjectPath);

            // The first file keeps its name, and the second gets a different path.
            Assert.Equal(folder.Combine("Song", "MIDI", "a.mid"), first.FilePath);
            Assert.NotEqual(first.FilePath, second.FilePath);
            // Each copy matches its own source byte for byte, so neither file overwrote the other.
            Assert.Equal(File.ReadAllBytes(folder.Combine("One", "a.mid")), File.ReadAllBytes(first.FilePath));
            Assert.Equal(File.ReadAllBytes(folder.Combine("Two", "a.mid")), File.ReadAllBytes(second.FilePath));
        }

        [Fact]
        public void MidiNamesWithChineseCharactersAreFoundForRenaming()
        {
            var service = new UiDataService();

            // A name with Chinese characters gives true, and an ASCII name gives false.
            Assert.True(service.CheckChineseName(Path.Combine("MIDI", "小星星.mid")));
            Assert.False(service.CheckChineseName(Path.Combine("MIDI", "Star_1.mid")));
            // A name that is only the extension gives null rather than false.
            Assert.Null(service.CheckChineseName(Path.Combine("MIDI", ".mid")));
        }
    }
}
