/*
 * Exercises the project service's wave and instrument-tree operations against a fresh IDB that
 * ServiceAccess.WithNewIdb builds with an NY7BC demo setting. Each test works in its own
 * TempFolder, which is disposed at the end. Waves are written with TestWave and are either
 * imported with AddWav, which fills the IDB's SourceFiles, or opened on their own with
 * OpenWavFile. Pitch sections and timbres are then built from those waves. The tests attach
 * handlers to the service's events before acting, then compare what the handlers gathered with the
 * resulting tree, and several also check that the project was marked dirty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Q_Midi.Utility;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Jobs 14, 15 and 17: wave files into instruments and percussions, instrument tree edits and the
    /// pitch ranges of the piano.
    /// </summary>
    [Collection("Model")]
    public class InstrumentTests
    {
        [Fact]
        public void ImportedWavesBecomePitchSectionsInBasePitchOrderAndLeaveWithTheirWave()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            // The high wave is written with 72 and the trailing 200 and 900, which the assertions
            // below find again as the section's base pitch and loop range. The low wave is written
            // with 60 and no loop values.
            string high = TestWave.Write(folder.Combine("high.wav"), 16000, TestWave.Ramp(1000), 72, 200, 900);
            string low = TestWave.Write(folder.Combine("low.wav"), 16000, TestWave.Ramp(64010), 60);
            // The handlers collect every item each event reports, so the equality checks later
            // also catch duplicates and show the order in which the events fired.
            var wavAdded = new List<WavFile>();
            var sectionsAdded = new List<PitchSection>();
            var sectionsRemoved = new List<PitchSection>();
            service.WavFileAdded += (s, e) => wavAdded.AddRange(e.WavFiles);
            service.PitchSectionAdded += (s, e) => sectionsAdded.AddRange(e.PitchSections);
            service.PitchSectionRemoved += (s, e) => sectionsRemoved.AddRange(e.PitchSections);

            service.AddWav(new[] { high, low });
            // sources is the IDB's live list, not a snapshot, so the check at the end of the test
            // sees the wave that RemoveWav took out.
            List<WavFile> sources = project.CurrentIdbFile.SourceFiles;
            // AddWav keeps the order of the paths it is given and reports through its event the
            // same WavFile objects it stored.
            Assert.Equal(new[] { high, low }, sources.Select(w => w.FilePath));
            Assert.Equal(sources, wavAdded);
            Instrument piano = project.CurrentIdbFile.Instruments[0];
            // ToList hands AddPitchSection2 a separate list rather than the SourceFiles list
            // itself.
            service.AddPitchSection2(piano, sources.ToList());

            // Sections are ordered by base pitch, 60 before 72, even though the high wave was
            // imported first.
            Assert.Equal(new[] { 60, 72 }, piano.PitchSections.Select(p => p.BasePitch));
            // The added event still reports the sections in source order, high then low, so index
            // 1 comes first in the expected sequence.
            Assert.Equal(sectionsAdded, new[] { piano.PitchSections[1], piano.PitchSections[0] });
            PitchSection lowSection = piano.PitchSections[0];
            PitchSection highSection = piano.PitchSections[1];
            // The name joins the instrument's name with the base pitch, and a new section covers
            // only its own pitch.
            Assert.Equal("Acoustic_Grand_Piano_60", lowSection.Name);
            Assert.Equal((60, 60), (lowSection.MinPitch, lowSection.MaxPitch));
            Assert.Equal(4001, lowSection.SynthesizeWavTime);
            Assert.Equal(4000, highSection.SynthesizeWavTime);
            // With the NY7BC setting only the NY7 encoding is filled in; the NXP encoding stays
            // null.
            Assert.NotNull(lowSection.Ny7EncodeAlgorithm);
            Assert.Null(lowSection.NxpEncodeAlgorithm);
            // The loop values given to TestWave.Write become the section's loop range, and the
            // loop start 200 shows up again as the middle amplitude node.
            Assert.Equal((200L, 900L), (highSection.LoopRange.Start, highSection.LoopRange.End));
            Assert.Equal(new[] { 0.0, 200.0, 63999.0 }, highSection.SynthesizeAmplitudeNodes.Select(n => n.Abscissa));
            Assert.True(project.IsDirty);

            // Removing the high wave takes its section out of the piano, reports that section
            // through PitchSectionRemoved and drops the wave from SourceFiles, so only the low
            // wave and its section remain.
            service.RemoveWav(sources[0]);

            Assert.Equal(new[] { lowSection }, piano.PitchSections);
            Assert.Equal(new[] { highSection }, sectionsRemoved);
            Assert.Equal(new[] { low }, sources.Select(w => w.FilePath));
        }

        [Fact]
        public void PianoSubpatchIsAddedFromAWaveAndRemovedAgain()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            service.AddWav(new[] { TestWave.Write(folder.Combine("piano.wav"), 8000, TestWave.Ramp(100), 60) });
            Instrument piano = project.CurrentIdbFile.Instruments[0];
            var removed = new List<PitchSection>();
            service.PitchSectionRemoved += (s, e) => removed.AddRange(e.PitchSections);
            // A single wave yields a single section, which RemovePitchSection then takes out and
            // reports exactly once.
            service.AddPitchSection2(piano, new List<WavFile> { project.CurrentIdbFile.SourceFiles[0] });
            PitchSection section = Assert.Single(piano.PitchSections);

            service.RemovePitchSection(section);

            Assert.Empty(piano.PitchSections);
            Assert.Equal(new[] { section }, removed);
        }

        [Fact]
        public void WaveImportedIntoAPercussionBecomesItsAppliedTimbre()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            // The wave is opened without being imported, and the 60 it is written with does not
            // set the timbre's base pitch, as the assertions show.
            WavFile wav = service.OpenWavFile(TestWave.Write(folder.Combine("snare.wav"), 8000, TestWave.Ramp(1000), 60, 100, 999));
            // Percussions is indexed by position; entry 38 is the one named Acoustic_Snare.
            Percussion snare = project.CurrentIdbFile.Percussions[38];
            var added = new List<Timbre>();
            service.TimbreAdded += (s, e) => added.AddRange(e.Timbres);

            service.NewTimbre(snare, wav);

            // NewTimbre adds one timbre and also makes it the percussion's applied timbre.
            Timbre timbre = Assert.Single(snare.Timbres);
            Assert.Same(timbre, snare.ApplyTimbre);
            Assert.Equal(new[] { timbre }, added);
            // The name and the base pitch come from the percussion's number 38, not from the 60
            // written into the wave.
            Assert.Equal("Acoustic_Snare_38", timbre.Name);
            Assert.Equal(38, timbre.BasePitch);
            Assert.Same(wav, timbre.SourceFile);
            Assert.Equal(4000, timbre.SynthesizeWavTime);
            // The loop start 100 reappears as the middle amplitude node, as it does for pitch
            // sections.
            Assert.Equal(new[] { 0.0, 100.0, 31999.0 }, timbre.SynthesizeAmplitudeNodes.Select(n => n.Abscissa));
            Assert.NotNull(timbre.Ny7EncodeAlgorithm);
        }

        [Fact]
        public void PastedPitchSectionIsRenamedClampedAndGetsACopyOfItsWaveUnderAFreeName()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            IdbFile idb = project.CurrentIdbFile;
            // A piano.wav is placed in the IDB's temp directory first, so the pasted section's
            // wave, also named piano.wav, has to be copied under a different name.
            string own = TestWave.Write(Path.Combine(idb.TempDirectory, "piano.wav"), 8000, TestWave.Ramp(100), 60);
            service.AddWav(new[] { own });
            string other = TestWave.Write(folder.Combine("Other", "piano.wav"), 8000, TestWave.Ramp(300), 30);
            // The pasted section starts out with a foreign name and a range from 5 to 40 around
            // base pitch 10.
            var section = new PitchSection { Name = "Other_30", SourceFile = service.OpenWavFile(other), BasePitch = 10, MinPitch = 5, MaxPitch = 40 };
            var changed = new List<Instrument>();
            service.InstrumentChanged += (s, e) => changed.Add(e.ChangedInstrument);

            // Index 48 is String_Ensemble_1, whose name the pasted section takes on.
            Instrument strings = idb.Instruments[48];
            service.PastePitchSections(strings, new List<PitchSection> { section });

            Assert.Same(section, Assert.Single(strings.PitchSections));
            Assert.Equal("String_Ensemble_1_24", section.Name);
            // Base pitch 10 and the minimum 5 are both raised to 24, while the maximum 40 stays as
            // it was.
            Assert.Equal((24, 24, 40), (section.BasePitch, section.MinPitch, section.MaxPitch));
            // The copy gets the suffix _1 because piano.wav is already taken, and it is appended
            // to SourceFiles after the existing wave.
            string copy = Path.Combine(idb.TempDirectory, "piano_1.wav");
            Assert.Equal(copy, section.SourceFile.FilePath);
            Assert.True(File.Exists(copy));
            Assert.Equal(new[] { own, copy }, idb.SourceFiles.Select(w => w.FilePath));
            // Only the target instrument is reported as changed, and only once.
            Assert.Equal(new[] { strings }, changed);
        }

        [Fact]
        public void PercussionAddedWithTwoWavesOfOneNameKeepsEachWave()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            IdbFile idb = project.CurrentIdbFile;
            // Two waves that are both named snare.wav, in folders A and B, with 100 and 300
            // samples.
            var percussion = new Percussion { Number = 38, Name = "Acoustic_Snare" };
            foreach (var (dir, count) in new[] { ("A", 100), ("B", 300) })
            {
                WavFile wav = service.OpenWavFile(TestWave.Write(folder.Combine(dir, "snare.wav"), 8000, TestWave.Ramp(count), 38));
                percussion.Timbres.Add(new Timbre { Name = "Snare_" + dir, SourceFile = wav, BasePitch = 38 });
            }

            service.AddPercussion(percussion);

            // After AddPercussion each timbre's wave still holds its own sample count, so the
            // second wave did not overwrite the first, and SourceFiles holds two distinct paths.
            Assert.Equal(new[] { 100, 300 }, percussion.Timbres.Select(t => service.OpenWavFile(t.SourceFile.FilePath).Samples.Count));
            Assert.Equal(2, idb.SourceFiles.Select(w => w.FilePath).Distinct().Count());
        }

        [Fact]
        public void WaveThatTwoIdbsHoldIsRenamedInBoth()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            string wave = TestWave.Write(folder.Combine("piano.wav"), 8000, TestWave.Ramp(100), 60);
            service.AddWav(new[] { wave });
            // A second IDB holds a clone of the same wave, so two WavFile objects in the project
            // share one path.
            var other = new IdbFile();
            other.SourceFiles.Add(project.CurrentIdbFile.SourceFiles[0].Clone());
            project.IdbFiles.Add(other);
            string renamed = folder.Combine("grand.wav");

            // RenameWav updates the path in every IDB of the project and moves the file on disk.
            service.RenameWav(wave, renamed);

            Assert.Equal(new[] { renamed, renamed }, project.IdbFiles.Select(i => i.SourceFiles[0].FilePath));
            Assert.True(File.Exists(renamed));
            Assert.False(File.Exists(wave));
        }

        [Fact]
        public void PitchSectionsMoveDownAndExchangePlaces()
        {
            using var folder = new TempFolder();
            QMidiProjectService service = ServiceAccess.WithNewIdb(folder.Path, new Ny7bcDemoSetting(), out QMidiProject project);
            Instrument piano = project.CurrentIdbFile.Instruments[0];
            // The sections are added straight to the list, so no events fire before the handler is
            // attached.
            PitchSection a = new PitchSection { Name = "a" }, b = new PitchSection { Name = "b" }, c = new PitchSection { Name = "c" };
            foreach (PitchSection section in new[] { a, b, c })
            {
                piano.PitchSections.Add(section);
            }
            var indexes = new List<string>();
            service.PitchSectionIndexChanged += (s, e) => indexes.Add(e.OldIndex + ">" + e.NewIndex);

            // a moves below b, and c is already last so it stays, giving b, a, c. MoveDown raises
            // no index event, as the single recorded change shows.
            service.MoveDownPitchSections(piano, new List<PitchSection> { a, c });
            Assert.Equal(new[] { b, a, c }, piano.PitchSections);
            // The exchange moves the section at index 2 to index 0 and shifts the others down, so
            // b, a, c becomes c, b, a; it does not swap the two.
            service.ExchangePitchSectionIndex(piano, 2, 0);
            Assert.Equal(new[] { c, b, a }, piano.PitchSections);
            // Only the exchange reported an index change, recorded as old>new.
            Assert.Equal(new[] { "2>0" }, indexes);
            Assert.True(project.IsDirty);
        }

        [Fact]
        public void CopiedPitchSectionAndTimbreKeepTheirNy5PlusEncoding()
        {
            // Head and tail use different algorithms, so a copy that dropped or mixed up either
            // one would fail the equality check.
            var encoding = new Ny5PlusEncodeAlgorithm { Head = EncodeAlgorithm.PCM, Tail = EncodeAlgorithm.ADPCM5 };

            // as the instrument tree copies them to the clipboard and pastes them back
            PitchSection section = new Subpatch(new PitchSection { Name = "a", Ny5PlusEncodeAlgorithm = encoding }).ConvertToPitchSection();
            Timbre timbre = new Subpatch(new Timbre { Name = "b", Ny5PlusEncodeAlgorithm = encoding }).ConvertToTimbre();

            // The check is Equal rather than Same, so it holds on the encoding's value whether or
            // not the same object was carried over.
            Assert.Equal(encoding, section.Ny5PlusEncodeAlgorithm);
            Assert.Equal(encoding, timbre.Ny5PlusEncodeAlgorithm);
        }
    }
}
