/*
 * Tests IC-series switching, the project's IDB banks and which one is current, and saving, opening
 * and reloading IDB files. NewProject gives each test a UiDataService holding a new project named
 * "Song" in its temp folder. AddLeadAndKick puts one timbre and one drum, both built by Audio,
 * into a bank, so that what IdbService reads back can be compared with fixed values. Handlers on
 * ChangedIcSeries, CurrentIdbChanged, ReloadingIdbEvent and ReloadedIdbEvent append to lists, so
 * the tests also check which notifications are raised and in what order.
 */
namespace Q_Midi.Tests.Melody
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using QMelody.Ui.Enum;
    using QMelody.Ui.Infomation;
    using QMelody.Ui.Model.Instrument;
    using QMelody.Ui.Model.Project;
    using QMelody.Ui.Service;
    using Xunit;

    /// <summary>
    /// Jobs 68, 69 and 83: the IC series, the project's IDB files, saving and reloading them.
    /// </summary>
    public class IdbTests
    {
        /// <summary>
        /// The creation callback ignores its outcome, so a failed project shows up only in later
        /// assertions. Tests pass isCreateIdbList as true when they need the new bank filled;
        /// ReloadTakesTheIdbAsItNowIsOnDisk then sees 128 timbres in it.
        /// </summary>
        private static UiDataService NewProject(TempFolder folder, IcSeries ic, bool isCreateIdbList = false)
        {
            var service = new UiDataService();
            service.CreativeNewProject((ok, message) => { }, null, new NewProjectInfo
            {
                ProjectName = "Song",
                LocationPath = folder.Path,
                IcSeries = ic,
                IdbSource = IdbSourceType.New,
                IsCreateIdbList = isCreateIdbList,
            });
            return service;
        }

        /// <summary>
        /// Every field except mode, interval and envelope is a constant, so read-back checks can
        /// compare against fixed numbers. The file name is the mode's name plus ".nyw", for example
        /// "Head.nyw".
        /// </summary>
        private static AudioPatchModel Audio(SynthesizedMode mode, int interval, params Point[] envelope)
        {
            return new AudioPatchModel
            {
                FileName = mode + ".nyw",
                Mode = mode,
                BasePitch = 60,
                MinPitch = 48,
                MaxPitch = 72,
                SampleRate = 16000,
                BitsPerSample = 16,
                RomSize = 3,
                Factor = 4,
                Interval = interval,
                Step = 256,
                Tempo = 120,
                SampleData = new List<short> { 1, -2, 300 },
                EnvelopeCollection = new ObservableCollection<Point>(envelope),
            };
        }

        /// <summary>
        /// Adds timbre 5 "Lead" (sub-patch "Low": 48-72 on 60, a head and a tail) and drum 36 "Kick" (a tail) to a bank.
        /// </summary>
        internal static IdbModel AddLeadAndKick(IdbModel idb)
        {
            // The head keeps interval 8 and the tail uses interval 4. The tail's interval is the
            // one the read-back test expects to come back as 8.
            var subPatch = new SubPatchModel
            {
                Name = "Low",
                Type = PatchType.Timbre,
                Children = new ObservableCollection<AudioPatchModel>
                {
                    Audio(SynthesizedMode.Head, 8, new Point(0, 0), new Point(16, 255)),
                    Audio(SynthesizedMode.Tail, 4, new Point(0, 255), new Point(20, 128), new Point(40, 0)),
                },
            };
            idb.Timbres.Add(new PatchModel { Id = 5, Name = "Lead", Type = PatchType.Timbre, SubPatchList = new ObservableCollection<SubPatchModel> { subPatch } });
            // A percussion patch holds its AudioPatchModel directly in SubPatchList, with no
            // SubPatchModel level between them, as the read-back test checks for the drum.
            idb.Percussion.Add(new PatchModel { Id = 36, Name = "Kick", Type = PatchType.Percussion, SubPatchList = new ObservableCollection<AudioPatchModel> { Audio(SynthesizedMode.Tail, 8, new Point(0, 255), new Point(16, 0)) } });
            return idb;
        }

        [Fact]
        public void EachIcSeriesKeepsItsOwnSettingAndIdbList()
        {
            using var folder = new TempFolder();
            // The project starts on Ny2C, and the handler is attached after creation, so only the
            // three switches below are recorded.
            var service = NewProject(folder, IcSeries.Ny2C);
            var changes = new List<IcSeries>();
            service.ChangedIcSeries += (sender, ic) => changes.Add(ic);

            // Switching to Ny5B5C creates a setting of that series, with its destination Song.md2
            // inside the project folder.
            service.ChangeIcSeries(null, IcSeries.Ny5B5C);
            var ny5Setting = Assert.IsType<Ny5BcProjectSettingModel>(service.ProjectSetting);
            Assert.Equal(folder.Combine("Song", "Song.md2"), ny5Setting.DestinationPath);
            service.CreateNewIdb((ok, message) => { }, null, "Drums", false, IcSeries.Ny5B5C);
            var idb = Assert.Single(service.IdbList);

            // While on Ny2C, the service shows no IDB banks and no project setting.
            service.ChangeIcSeries(null, IcSeries.Ny2C);
            Assert.Equal(IcSeries.Ny2C, service.IcSeries);
            Assert.Empty(service.IdbList);
            Assert.Null(service.ProjectSetting);

            // Switching back returns the same bank and setting instances. Each series keeps its
            // own state instead of rebuilding it.
            service.ChangeIcSeries(null, IcSeries.Ny5B5C);
            Assert.Same(idb, Assert.Single(service.IdbList));
            Assert.Same(ny5Setting, service.ProjectSetting);
            // The event is raised once for each ChangeIcSeries call, in call order.
            Assert.Equal(new List<IcSeries> { IcSeries.Ny5B5C, IcSeries.Ny2C, IcSeries.Ny5B5C }, changes);
            Assert.True(service.IsProjectDirty);
        }

        [Fact]
        public void OneIdbIsCurrentThroughNewSetCurrentAndRemove()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny5B5C);
            var current = new List<IdbModel>();
            service.CurrentIdbChanged += (sender, model) => current.Add(model);

            // CreateNewIdb adds the bank and writes its file, but the first bank stays current.
            service.CreateNewIdb((ok, message) => { }, null, "Second", false, IcSeries.Ny5B5C);
            Assert.Equal(2, service.IdbList.Count);
            var first = service.IdbList[0];
            var second = service.IdbList[1];
            Assert.True(File.Exists(second.FilePath));
            Assert.True(first.IsCurrent);
            Assert.False(second.IsCurrent);

            // Setting the second bank current clears IsCurrent on the first, so only one bank is
            // current at a time.
            service.SetCurrentIdb(null, second, service.IdbList);
            Assert.False(first.IsCurrent);
            Assert.True(second.IsCurrent);

            // Removing the current bank makes the remaining one current again.
            service.RemoveIdbFiles(null, new List<IdbModel> { second });
            Assert.Same(first, Assert.Single(service.IdbList));
            Assert.True(first.IsCurrent);
            // The log begins with first because CreateNewIdb raised the event for the bank that
            // was already current. Then come second from SetCurrentIdb and first from the removal.
            Assert.Equal(new[] { first, second, first }, current);
        }

        [Fact]
        public void SavedIdbOpensWithItsPatchesSubPatchesAndSounds()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny5B5C);
            var idb = AddLeadAndKick(Assert.Single(service.IdbList));
            bool saved = false;
            string saveAs = folder.Combine("Copy.idb");

            // Exporting to another path with index 0 leaves the project's own bank file as it was.
            // The copy is read by a separate IdbService.
            service.ExportIdbFile((ok, message) => saved = ok, null, 0, idb, saveAs);
            Assert.True(saved);
            var read = new IdbService().ConvertIdbModel(message => Assert.Fail(message), saveAs, IcSeries.Ny5B5C);

            var timbre = Assert.Single(read.Timbres);
            Assert.Equal((5, "Lead"), (timbre.Id, timbre.Name));
            var readSub = Assert.IsType<SubPatchModel>(Assert.Single(timbre.SubPatchList.Cast<object>()));
            Assert.Equal("Low", readSub.Name);
            // A sub-patch holding a head child and a tail child reads back with mode HeadAndTail.
            Assert.Equal(SynthesizedMode.HeadAndTail, readSub.Mode);
            Assert.Equal((60, 48, 72), (readSub.BasePitch, readSub.MinPitch, readSub.MaxPitch));
            var head = readSub.GetAudioPatchModel(SynthesizedMode.Head);
            Assert.Equal(new short[] { 1, -2, 300 }, head.SampleData);
            Assert.Equal((16000, 16, 4, 256, 120), (head.SampleRate, head.BitsPerSample, head.Factor, head.Step, head.Tempo));
            Assert.Equal(new[] { new Point(0, 0), new Point(16, 255) }, head.EnvelopeCollection);
            // an envelope stored with interval 4 comes back with interval 8 and twice its times
            var tail = readSub.GetAudioPatchModel(SynthesizedMode.Tail);
            Assert.Equal(8, tail.Interval);
            // Tail times 20 and 40 become 40 and 80. The levels 255, 128 and 0 are unchanged.
            Assert.Equal(new[] { new Point(0, 255), new Point(40, 128), new Point(80, 0) }, tail.EnvelopeCollection);
            var drum = Assert.Single(read.Percussion);
            Assert.Equal((36, "Kick"), (drum.Id, drum.Name));
            Assert.Equal(SynthesizedMode.Tail, Assert.IsType<AudioPatchModel>(Assert.Single(drum.SubPatchList.Cast<object>())).Mode);
        }

        [Fact]
        public void IdbSaveThatFailsIsReportedAsFailed()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny5B5C);
            var idb = AddLeadAndKick(Assert.Single(service.IdbList));
            var reports = new List<bool>();

            // The folder "Gone" does not exist, so the save cannot create the file.
            service.ExportIdbFile((ok, message) => reports.Add(ok), null, 0, idb, folder.Combine("Gone", "Copy.idb"));

            Assert.False(File.Exists(folder.Combine("Gone", "Copy.idb")));
            // The failure is reported exactly once, with success false.
            Assert.Equal(new List<bool> { false }, reports);
        }

        [Fact]
        public void DefaultIdbBesideTheProgramHoldsTheTimbresAndPercussionOfANewIdb()
        {
            // job 63 with the Default IDB and Load Default IDB copy Example\GM_Timbre.idb into the project and open it so
            string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Example", "GM_Timbre.idb");

            var read = new IdbService().ConvertIdbModel(message => Assert.Fail(message), path, IcSeries.Ny5B5C);

            // A new model built from the same path with true is expected to list the same ids and
            // names, in the same order, as the file read above.
            var made = new IdbService().CreateNewIdbModel(path, true);
            Assert.Equal(128, read.Timbres.Count);
            Assert.Equal(made.Timbres.Select(p => (p.Id, p.Name)), read.Timbres.Select(p => (p.Id, p.Name)));
            Assert.Equal(made.Percussion.Select(p => (p.Id, p.Name)), read.Percussion.Select(p => (p.Id, p.Name)));
        }

        [Fact]
        public void IdbOfAnotherIcSeriesIsNotOpened()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny5B5C);
            string path = folder.Combine("Ny5A.idb");
            // The model is tagged Ny5A. It is written to disk even though the open project is
            // Ny5B5C.
            service.ExportIdbFile((ok, message) => { }, null, 0, new IdbModel { IcSeries = IcSeries.Ny5A, FilePath = path }, path);
            bool refused = false;

            var read = new IdbService().ConvertIdbModel(message => refused = true, path, IcSeries.Ny5B5C);

            // The file exists, so the refusal comes from its series and not from a missing file.
            Assert.True(File.Exists(path));
            Assert.Null(read);
            Assert.True(refused);
        }

        [Fact]
        public void ReloadTakesTheIdbAsItNowIsOnDisk()
        {
            using var folder = new TempFolder();
            var service = NewProject(folder, IcSeries.Ny5B5C, true);
            var idb = Assert.Single(service.IdbList);
            var events = new List<string>();
            service.ReloadingIdbEvent += (sender, model) => events.Add("reloading " + model.DisplayName);
            service.ReloadedIdbEvent += (sender, model, message) => events.Add("reloaded " + model.DisplayName);
            // another program leaves one patch in the file
            var changed = new IdbModel { FilePath = idb.FilePath };
            changed.Timbres.Add(new PatchModel { Id = 7, Name = "Clav", Type = PatchType.Timbre, SubPatchList = new ObservableCollection<SubPatchModel>() });
            service.ExportIdbFile((ok, message) => { }, null, 0, changed, idb.FilePath);
            // The model in memory still has its 128 timbres until the reload.
            Assert.Equal(128, idb.Timbres.Count);
            bool reloaded = false;

            service.ReloadIdbFile((ok, message) => reloaded = ok, null, idb.FilePath);

            Assert.True(reloaded);
            // Reloading refills the same model instance: the reference in idb now holds only the
            // patch on disk and no percussion.
            var timbre = Assert.Single(idb.Timbres);
            Assert.Equal((7, "Clav"), (timbre.Id, timbre.Name));
            Assert.Empty(idb.Percussion);
            // Both events carry the bank's display name, and reloading is raised before reloaded.
            Assert.Equal(new[] { "reloading Song.idb", "reloaded Song.idb" }, events);
        }
    }
}
