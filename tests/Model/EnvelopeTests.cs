/*
 * Covers envelope files of several kinds against the project service. ADSR envelopes are exported
 * and reopened. .ev1 curve files are read, added to the current IDB, moved and removed. .ent5 ADSR
 * files are created, renamed, inserted and removed. .env files belong to an NY8L project. Lists
 * keep each path once and raise an added or removed event. Where a batch fails, nothing from it is
 * kept. Edits mark the project dirty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using Nyquest.Audio.Idb2;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;
using QMelodyEnvFile = QMelody.Ui.File.Envelope.EnvFile;
using QMelodyEnvFileInfo = QMelody.Ui.File.Envelope.EnvFileInfo;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Jobs 16, 19, 20, 22, 24-26: envelope exports and imports (.ev1, .ev2, .ent5, .env) and the
    /// project's envelope and instrument file lists.
    /// </summary>
    [Collection("Model")]
    public class EnvelopeTests
    {
        [Fact]
        public void ExportedEnvelopeOpensWithItsWaveNodesAndAFlatAttack()
        {
            using var folder = new TempFolder();
            var service = new QMidiProjectService();
            var wav = new WavFile { FilePath = folder.Combine("piano.wav"), Name = "piano.wav", BasePitch = 64, SampleRate = 22050, SampleDataLength = 4000, LoopRange = new Range(10, 1900) };
            var nodes = new List<INode>
            {
                new LineNode(0, 80), new LineNode(10, 90), new CurveNode(20, 70), new LineNode(50, 60), new LineNode(60, 60), new LineNode(100, 0),
            };
            // ADSR ranges are node indices: attack spans nodes 0-2 of the six nodes, decay 2-3,
            // sustain 3-4, release 4-5.
            var adsr = new ADSR { Attack = new Range(0, 2), Decay = new Range(2, 3), Sustain = new Range(3, 4), Release = new Range(4, 5) };
            string path = folder.Combine("piano.ev2");

            // The wave's name, base pitch, sample rate, length and loop range are stored with the
            // nodes.
            service.ExportAdsrEnvFile(path, wav, nodes, adsr);
            EnvFile read = service.OpenEnvFileEx(path);

            // The attack is flattened. The start node rises from 80 to 100, the inner node at 10
            // is dropped, and the attack's end node at 20 rises from 70 to 100. Six nodes become
            // five.
            Assert.Equal(new[] { (0.0, 100.0), (20.0, 100.0), (50.0, 60.0), (60.0, 60.0), (100.0, 0.0) }, read.EnvNodes.Select(n => (n.Abscissa, n.Ordinate)));
            // The raised node at 20 keeps its curve type.
            Assert.IsType<CurveNode>(read.EnvNodes[1]);
            Assert.IsType<LineNode>(read.EnvNodes[2]);
            // With one node dropped, each later range moves down by one, so decay 2-3 reads back
            // as 1-2.
            Assert.Equal((1L, 2L), (read.ADSR.Decay.Start, read.ADSR.Decay.End));
            Assert.Equal((2L, 3L), (read.ADSR.Sustain.Start, read.ADSR.Sustain.End));
            Assert.Equal((3L, 4L), (read.ADSR.Release.Start, read.ADSR.Release.End));
            Assert.Equal("piano.wav", read.WavFile.Name);
            Assert.Equal(64, read.WavFile.BasePitch);
            Assert.Equal(22050, read.WavFile.SampleRate);
            Assert.Equal(4000, read.WavFile.SampleDataLength);
            Assert.Equal((10L, 1900L), (read.WavFile.LoopRange.Start, read.WavFile.LoopRange.End));
        }

        /// <summary>
        /// Attack 0-3 covers the nodes at 0, 10, 20 and 30. The two inner ones go, leaving 0 and
        /// 30, so attack becomes 0-1 and decay 3-4 becomes 1-2.
        /// </summary>
        [Fact]
        public void AttackOverSeveralNodesEndsOnTheNodeAfterItsStart()
        {
            using var folder = new TempFolder();
            var service = new QMidiProjectService();
            var nodes = new List<INode>
            {
                new LineNode(0, 80), new LineNode(10, 90), new LineNode(20, 95), new LineNode(30, 100), new LineNode(50, 60), new LineNode(60, 60), new LineNode(100, 0),
            };
            string path = folder.Combine("organ.ev2");
            service.ExportAdsrEnvFile(path, null, nodes, new ADSR { Attack = new Range(0, 3), Decay = new Range(3, 4), Sustain = new Range(4, 5), Release = new Range(5, 6) });

            EnvFile read = service.OpenEnvFileEx(path);

            Assert.Equal(new[] { 0.0, 30.0, 50.0, 60.0, 100.0 }, read.EnvNodes.Select(n => n.Abscissa));
            Assert.Equal((0L, 1L), (read.ADSR.Attack.Start, read.ADSR.Attack.End));
            Assert.Equal((1L, 2L), (read.ADSR.Decay.Start, read.ADSR.Decay.End));
        }

        [Fact]
        public void SustainPastTheReleaseStartIsCutBackToTheReleaseLevelOrDropped()
        {
            using var folder = new TempFolder();
            var service = new QMidiProjectService();
            var nodes = new List<INode> { new LineNode(0, 100), new LineNode(10, 60), new LineNode(20, 60), new LineNode(30, 60), new LineNode(40, 0) };
            string kept = folder.Combine("kept.ev2");
            string dropped = folder.Combine("dropped.ev2");
            // The first sustain, 2-4, runs past the release start at 3. The second has no release
            // at all.
            service.ExportAdsrEnvFile(kept, null, nodes, new ADSR { Sustain = new Range(2, 4), Release = new Range(3, 4) });
            service.ExportAdsrEnvFile(dropped, null, nodes, new ADSR { Sustain = new Range(1, 2) });

            EnvFile keptRead = service.OpenEnvFileEx(kept);
            EnvFile droppedRead = service.OpenEnvFileEx(dropped);

            // The overlapping sustain reads back as 1-3.
            Assert.Equal((1L, 3L), (keptRead.ADSR.Sustain.Start, keptRead.ADSR.Sustain.End));
            // The short sustain with no release reads back as no sustain. With no wave passed,
            // there is no wave either.
            Assert.Null(droppedRead.ADSR.Sustain);
            Assert.Null(droppedRead.WavFile);
        }

        [Fact]
        public void Ev1CurveFileImportsTheNodesOfItsFirstCurve()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("tail.ev1");
            // An .ev1 file is the XML form of an AmplitudeCurveFile. Two curves are written, but
            // only the first one's three nodes are imported.
            var file = new AmplitudeCurveFile();
            file.AmplitudeCurves.Add(new AmplitudeCurve(new List<AmplitudeNode>
            {
                new AmplitudeNode(0, 100, AmplitudeNodeType.Line), new AmplitudeNode(15, 40, AmplitudeNodeType.Curve), new AmplitudeNode(30, 0, AmplitudeNodeType.Line),
            }));
            file.AmplitudeCurves.Add(new AmplitudeCurve(new List<AmplitudeNode> { new AmplitudeNode(0, 5, AmplitudeNodeType.Line) }));
            using (FileStream stream = File.Create(path))
            {
                new XmlSerializer(typeof(AmplitudeCurveFile)).Serialize(stream, file);
            }

            EnvFile read = new QMidiProjectService().OpenEnvFile(path);

            Assert.Equal(path, read.FilePath);
            Assert.Equal(new[] { (0.0, 100.0), (15.0, 40.0), (30.0, 0.0) }, read.EnvNodes.Select(n => (n.Abscissa, n.Ordinate)));
            Assert.IsType<CurveNode>(read.EnvNodes[1]);
        }

        [Fact]
        public void Ev1FilesJoinTheCurrentIdbOnceAndMoveAndLeave()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            string first = folder.Combine("a.ev1");
            string second = folder.Combine("b.ev1");
            // Exported with no wave and no ADSR, these .ev1 paths can then be read by AddEv1.
            service.ExportAdsrEnvFile(first, null, new List<INode> { new LineNode(0, 100), new LineNode(10, 0) }, null);
            service.ExportAdsrEnvFile(second, null, new List<INode> { new LineNode(0, 50), new LineNode(20, 0) }, null);
            var added = new List<string>();
            var removed = new List<string>();
            service.Ev1FileAdded += (s, e) => added.AddRange(e.EnvFiles.Select(f => f.FilePath));
            service.Ev1FileRemoved += (s, e) => removed.AddRange(e.EnvFiles.Select(f => f.FilePath));

            // All files read, so the add succeeds and the failed list stays null.
            Assert.True(service.AddEv1(new[] { first, second }, out List<string> failed));
            Assert.Null(failed);
            // Re-adding a listed path still succeeds but adds nothing, so each path appears once
            // in both the list and the events.
            Assert.True(service.AddEv1(new[] { first }, out failed));
            List<EnvFile> ev1Files = project.CurrentIdbFile.Ev1Files;
            Assert.Equal(new[] { first, second }, ev1Files.Select(f => f.FilePath));
            Assert.Equal(new[] { first, second }, added);
            Assert.Equal(new[] { 50.0, 0.0 }, ev1Files[1].EnvNodes.Select(n => n.Ordinate));

            // Moving the second file up puts it first.
            Assert.True(service.MoveUpEv1File(new List<EnvFile> { ev1Files[1] }));
            Assert.Equal(new[] { second, first }, ev1Files.Select(f => f.FilePath));
            // Removal is by path and raises Ev1FileRemoved with that file.
            service.RemoveEv1(first);
            Assert.Equal(new[] { second }, ev1Files.Select(f => f.FilePath));
            Assert.Equal(new[] { first }, removed);
            Assert.True(project.IsDirty);
        }

        [Fact]
        public void UnreadableEv1FileFailsTheAddAndIsNamed()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            string broken = folder.Combine("broken.ev1");
            File.WriteAllText(broken, "not an envelope");

            // A file that does not parse makes the add fail and is named in the failed list.
            Assert.False(service.AddEv1(new[] { broken }, out List<string> failed));

            Assert.Equal(new[] { broken }, failed);
            Assert.Empty(project.CurrentIdbFile.Ev1Files);
        }

        [Fact]
        public void Ev1FilesAddedBesideAnUnreadableOneAreNotKept()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            string good = folder.Combine("good.ev1");
            string broken = folder.Combine("broken.ev1");
            service.ExportAdsrEnvFile(good, null, new List<INode> { new LineNode(0, 100), new LineNode(10, 0) }, null);
            File.WriteAllText(broken, "not an envelope");
            var added = new List<string>();
            service.Ev1FileAdded += (s, e) => added.AddRange(e.EnvFiles.Select(f => f.FilePath));

            // One bad file fails the whole batch, so the good file is neither kept nor announced.
            Assert.False(service.AddEv1(new[] { good, broken }, out List<string> failed));

            Assert.Equal(new[] { broken }, failed);
            Assert.Empty(project.CurrentIdbFile.Ev1Files);
            Assert.Empty(added);
        }

        [Fact]
        public void NewAdsrEnvelopeIsWrittenBesideTheIdbAndRenamed()
        {
            using var folder = new TempFolder();
            // A Lite NY5+ project, in which new ADSR envelopes are written into the current IDB's
            // temp directory.
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny5PlusDemoSetting { Type = ProjectType.Lite }, out QMidiProject project);
            var added = new List<AdsrEnvFile>();
            var renamed = new List<string>();
            service.AdsrEnvFileAdded += (s, e) => added.AddRange(e.AdsrEnvFiles);
            service.AdsrEnvFileRenamed += (s, e) => renamed.Add(e.OldFilePath + ">" + e.NewFilePath);

            service.NewAdserEnvFile2("Env_01.ent5");

            AdsrEnvFile envFile = Assert.Single(project.CurrentIdbFile.EnvFiles);
            string path = Path.Combine(project.CurrentIdbFile.TempDirectory, "Env_01.ent5");
            Assert.Equal(path, envFile.FilePath);
            Assert.Equal(new[] { envFile }, added);
            AdsrEnvFile read = service.OpenAdsrEnvFile(path);
            // A new envelope holds three default nodes: 100 from 0 to 2000, then down to 0 at
            // 2100.
            Assert.Equal(new[] { (0.0, 100.0), (2000.0, 100.0), (2100.0, 0.0) }, read.EnvNodes.Select(n => (n.Abscissa, n.Ordinate)));
            // The name check ignores letter case, so ENV_01 matches Env_01.
            Assert.True(service.DuplicateAdsrEnvFileName("ENV_01.ent5"));

            string newPath = Path.Combine(project.CurrentIdbFile.TempDirectory, "Soft.ent5");
            // Renaming moves the file on disk. The old path goes, the new one reads back with its
            // three nodes, and the event carries both paths.
            service.RenameAdsrEnvFile(path, newPath);

            Assert.Equal(newPath, envFile.FilePath);
            Assert.Equal("Soft.ent5", envFile.Name);
            Assert.False(File.Exists(path));
            Assert.Equal(3, service.OpenAdsrEnvFile(newPath).EnvNodes.Count);
            Assert.Equal(new[] { path + ">" + newPath }, renamed);
        }

        [Fact]
        public void AdsrEnvelopeRenamedInLetterCaseOnlyKeepsItsFile()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny5PlusDemoSetting { Type = ProjectType.Lite }, out QMidiProject project);
            service.NewAdserEnvFile2("Env_01.ent5");
            string path = Path.Combine(project.CurrentIdbFile.TempDirectory, "Env_01.ent5");

            // A rename that changes only letter case updates the name but leaves the file readable
            // at its old path.
            service.RenameAdsrEnvFile(path, Path.Combine(project.CurrentIdbFile.TempDirectory, "ENV_01.ent5"));

            Assert.Equal("ENV_01.ent5", project.CurrentIdbFile.EnvFiles[0].Name);
            Assert.True(File.Exists(path));
            Assert.Equal(3, service.OpenAdsrEnvFile(path).EnvNodes.Count);
        }

        [Fact]
        public void AdsrEnvelopeReplaceWithoutACurrentIdbChangesNothing()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var setting = new Ny7bcDemoSetting();
            project.DemoSettings.Add(setting);
            project.DemoSettings.Current = setting;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            string path = folder.Combine("a.ent5");
            // This project has no IDB, so replacing an envelope has nothing to change and the
            // project stays clean.
            service.SaveAdsrEnvFileAs(service.NewDefaultAdsrEnvFile(path), path);

            service.ReplaceAdsrEnvFile(folder.Combine("b.ent5"), path);

            Assert.False(project.IsDirty);
        }

        [Fact]
        public void AdsrEnvelopesAreAddedInsertedMovedAndRemovedWithTheirSectionReferences()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            string[] paths = new[] { "a", "b", "c" }.Select(name => folder.Combine(name + ".ent5")).ToArray();
            foreach (string path in paths)
            {
                service.SaveAdsrEnvFileAs(service.NewDefaultAdsrEnvFile(path), path);
            }
            List<AdsrEnvFile> envFiles = project.CurrentIdbFile.EnvFiles;
            var moves = new List<string>();
            var removed = new List<AdsrEnvFile>();
            service.AdsrEnvFileIndexChanged += (s, e) => moves.Add(e.OldIndex + ">" + e.NewIndex);
            service.AdsrEnvFileRemoved += (s, e) => removed.AddRange(e.AdsrEnvFiles);

            // The repeated a is added once. Inserting b at index 1 then gives a, b, c.
            service.AddAdsrEnvFile(new[] { paths[0], paths[2], paths[0] });
            service.InsertAdsrEnvFile(1, new[] { paths[1] });
            Assert.Equal(paths, envFiles.Select(f => f.FilePath));

            // Moving c to index 0 reports its old and new index, 2 to 0.
            service.MoveAdsrEnvFile(0, paths[2]);
            Assert.Equal(new[] { paths[2], paths[0], paths[1] }, envFiles.Select(f => f.FilePath));
            Assert.Equal(new[] { "2>0" }, moves);

            AdsrEnvFile used = envFiles[1];
            var section = new PitchSection { Name = "Piano_60", EnvFile = used };
            project.CurrentIdbFile.Instruments[0].PitchSections.Add(section);
            Assert.True(service.AdsrEnvFileIsUsed(used));
            // After the move the list is c, a, b, so the section uses a. Removing a clears the
            // section's reference.
            service.RemoveAdsrEnvFile(new List<string> { paths[0] });

            Assert.Equal(new[] { paths[2], paths[1] }, envFiles.Select(f => f.FilePath));
            Assert.Equal(new[] { used }, removed);
            Assert.Null(section.EnvFile);
        }

        [Fact]
        public void Ny8LEnvelopeFilesJoinTheProjectAsPercentNodesAndMove()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var ny8L = new Ny8LDemoSetting();
            project.DemoSettings.Add(ny8L);
            project.DemoSettings.Current = ny8L;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            string[] paths = { folder.Combine("Env", "a.env"), folder.Combine("Env", "b.env") };
            Directory.CreateDirectory(folder.Combine("Env"));
            foreach (string path in paths)
            {
                // Any write failure message fails the test through the callback.
                Assert.True(new QMelodyEnvFile().Write(m => Assert.Fail(m), new QMelodyEnvFileInfo
                {
                    FilePath = path,
                    Step = 256,
                    Interval = 4,
                    Tempo = 120,
                    EnvelopeList = new List<Point> { new Point(0, 255), new Point(400, 128), new Point(1000, 0) },
                }));
            }
            var added = new List<EnvFile>();
            service.EnvelopeFileAdded += (s, e) => added.AddRange(e.EnvFiles);

            service.AddEnvelopeFile(paths);
            // The second path moves to index 0, ahead of the first.
            service.ChangeEnvelopeFileIndex(paths[1], 0);

            Assert.Equal(new[] { paths[1], paths[0] }, project.EnvFiles.Select(f => f.FilePath));
            Assert.Equal(2, added.Count);
            // Levels out of 255 come back as percentages, 255 to 100 and 128 to 50. Times double,
            // 400 to 800 and 1000 to 2000.
            Assert.Equal(new[] { (0.0, 100.0), (800.0, 50.0), (2000.0, 0.0) }, added[0].EnvNodes.Select(n => (n.Abscissa, n.Ordinate)));
            Assert.True(project.IsDirty);
        }

        [Fact]
        public void EnvelopesListedTwiceLeaveTogetherAndKeepTheirNeighbour()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny8LDemoSetting(), out QMidiProject project);
            string[] env = { folder.Combine("a.env"), folder.Combine("b.env") };
            string[] ent5 = { folder.Combine("a.ent5"), folder.Combine("b.ent5") };
            foreach (string path in ent5)
            {
                service.SaveAdsrEnvFileAs(service.NewDefaultAdsrEnvFile(path), path);
            }
            // Each list is given a, b, a, with a named twice.
            service.InsertEnvelopeFile(0, new[] { env[0], env[1], env[0] });
            service.InsertAdsrEnvFile(0, new[] { ent5[0], ent5[1], ent5[0] });

            // Removing a, named twice in the request, takes it out of each list and leaves b.
            service.RemoveEnvelopeFile(new List<string> { env[0], env[0] });
            service.RemoveAdsrEnvFile(new List<string> { ent5[0], ent5[0] });

            Assert.Equal(new[] { env[1] }, project.EnvFiles.Select(f => f.FilePath));
            Assert.Equal(new[] { ent5[1] }, project.CurrentIdbFile.EnvFiles.Select(f => f.FilePath));
        }

        [Fact]
        public void Ny8LInstrumentWavesJoinTheProject()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var ny8L = new Ny8LDemoSetting();
            project.DemoSettings.Add(ny8L);
            project.DemoSettings.Current = ny8L;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            string path = TestWave.Write(folder.Combine("InstrumentFile", "bell.wav"), 8000, TestWave.Ramp(400), 72);
            var added = new List<WavFile>();
            service.InstrumentFileAdded += (s, e) => added.AddRange(e.InsFiles);

            // The wave is read from disk: sample rate 8000 and 400 samples.
            service.AddInsFile(new[] { path });

            WavFile wav = Assert.Single(project.InsFiles);
            Assert.Equal(new[] { wav }, added);
            Assert.Equal(path, wav.FilePath);
            Assert.Equal(8000, wav.SampleRate);
            Assert.Equal(400, wav.Samples.Count);
            // The name check ignores letter case, so BELL.wav matches bell.wav.
            Assert.True(service.DuplicateInsFileName("BELL.wav"));
        }
    }
}
