/*
 * Tests the build-information report by raising the project service's load and build events with
 * Reach and a hand-made converter result, then reading the rows of the report's DataView and the
 * exported .html. The report is set up for one converted song that uses an organ, a piano with two
 * sub-patches and a percussion kick. The thread culture is switched to invariant for the test so
 * number text such as "0.20" is fixed, and it is restored afterwards along with the temporary
 * folder.
 */
namespace Q_Midi.Tests.ViewModel
{
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Nyquest.Audio.Idb2;
    using Nyquest.MIDIConverter.Core;
    using Q_Midi.Model;
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// Job 56: the build-information report (BuildInfoWindowViewModel) that a build fills through
    /// the project service's ProjectBuilded event, and its export to .html (Print exports too). The
    /// converter's report is made here: one converted MIDI file using two instruments, the first
    /// with two sub-patches, and a drum.
    /// </summary>
    public class BuildInfoTests
    {
        /// <summary>
        /// Stub of one converted MIDI file's facts; the report is expected to print Name with
        /// ".mid" added.
        /// </summary>
        private sealed class Converted : IMxFileInfo
        {
            public string Name { get; set; }

            public int Length { get; set; }

            public List<IdbFileV2Patch> UsedPatches { get; } = new List<IdbFileV2Patch>();
        }

        /// <summary>
        /// Stub converter result that always reports success; only MxFileFacts is filled by the
        /// test.
        /// </summary>
        private sealed class ConvertReport : IMidiConvertFullResult
        {
            public bool IsConvertOK => true;

            public List<MidiConverterError> Message { get; } = new List<MidiConverterError>();

            public List<IdbFileV2Patch> UsedPatches { get; } = new List<IdbFileV2Patch>();

            public List<IMxFileInfo> MxFileFacts { get; } = new List<IMxFileInfo>();

            public ConvertedMidiInfo ConvertedMidiInfo { get; } = new ConvertedMidiInfo();
        }

        /// <summary>
        /// Builds a patch with its GM id, name, percussion flag and sub-patches in the given order.
        /// </summary>
        private static IdbFileV2Patch Patch(int id, string name, bool percussion, params SubPatchDataBase[] subPatches)
        {
            var patch = new IdbFileV2Patch { Id = id, Name = name, IsPercussion = percussion };
            patch.SubPatches.AddRange(subPatches);
            return patch;
        }

        /// <summary>
        /// Each sub-patch spans one key on either side of its base pitch and has a 500 Hz source.
        /// </summary>
        private static SubPatchDataBase SubPatch(string source, int basePitch, SourceWaveMode mode, int headBytes)
        {
            return new SubPatchDataBase
            {
                SourceFileInfo = new SourceFileInfo { Name = source, SampleRate = 500 },
                BasePitch = basePitch,
                MinPitch = basePitch - 1,
                MaxPitch = basePitch + 1,
                UsedWaveMode = mode,
                HeadWaveRomSizeByte = headBytes
            };
        }

        [Fact]
        public void BuildResultIsListedInstrumentsFirstAndExportedNextToTheProject()
        {
            // The current culture is saved so the finally block can put it back for later tests on
            // this thread.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            string folder = Reach.NewFolder();
            try
            {
                var projectService = new QMidiProjectService();
                var buildInfo = new BuildInfoWindowViewModel(projectService);
                // The report is expected to take the project path from this load event and use it
                // later for the export.
                Reach.Raise(projectService, "ProjectLoaded", new ProjectEventArgs { Project = new QMidiProject(Path.Combine(folder, "Song.mpr3")) });
                var song = new Converted { Name = "song", Length = 1200 };
                song.UsedPatches.Add(Patch(35, "Kick", true, SubPatch("kick.wav", 35, SourceWaveMode.HeadOnly, 0)));
                // The piano's sub-patches are given high then low; the rows below are expected to
                // list them low then high.
                song.UsedPatches.Add(Patch(5, "Piano", false, SubPatch("high.wav", 72, SourceWaveMode.HeadAndTail, 200), SubPatch("low.wav", 48, SourceWaveMode.TailOnly, 0)));
                song.UsedPatches.Add(Patch(0, "Organ", false, SubPatch("organ.wav", 60, SourceWaveMode.HeadAndTail, 400)));
                var report = new ConvertReport();
                report.MxFileFacts.Add(song);

                // Raising the build event fills the report; no build is actually run.
                Reach.Raise(projectService, "ProjectBuilded", new ProjectEventArgs { ConvertResult = new ProjectConvertResult { ConvertInfo = report } });

                DataRow[] rows = buildInfo.BuildInfoDataView.Table.Rows.Cast<DataRow>().ToArray();
                // Rows are expected in ascending GM number, 000, 005, 005, 035, whatever order the
                // patches were added in.
                Assert.Equal(new[] { "000", "005", "005", "035" }, rows.Select(r => (string)r["GmNumber"]));
                Assert.Equal(new[] { "organ.wav", "low.wav", "high.wav", "kick.wav" }, rows.Select(r => (string)r["Source"]));
                Assert.Equal(new[] { "Head + Tail", "Tail Only", "Head + Tail", "Head Only" }, rows.Select(r => (string)r["Mode"]));
                // Head sizes are expected at half the byte count, 400 giving "200" and 200 giving
                // "100"; tail-only and head-only rows show "-".
                Assert.Equal(new[] { "200", "-", "100", "-" }, rows.Select(r => (string)r["HeadRomSize"]));
                // The percussion row shows "-" for both pitch limits, while the melodic rows show
                // values.
                Assert.Equal(new[] { "-", "-" }, new[] { (string)rows[3]["MinPitch"], (string)rows[3]["MaxPitch"] });
                Assert.NotEqual("-", rows[1]["MinPitch"]);
                // Each row repeats the song's ROM size, expected as "600" for Length 1200.
                Assert.All(rows, r => Assert.Equal("600", r["MidiRomSize"]));
                Assert.All(rows, r => Assert.Equal("0.20", r["MidiTime"]));
                // Only the percussion row is checked for the changed background.
                Assert.Equal(true, rows[3]["ChangeBackgroundColor"]);

                // Print is expected to export the .html next to the project, named after it.
                buildInfo.PrintCommand.Execute(null);

                string html = File.ReadAllText(Path.Combine(folder, "Song.html"));
                Assert.Contains("song.mid", html);
                Assert.Contains("035 (Perc.)", html);
                // The order in the html should match the rows: Organ before Piano, and low.wav
                // before high.wav.
                Assert.True(html.IndexOf("Organ") < html.IndexOf("Piano") && html.IndexOf("low.wav") < html.IndexOf("high.wav"));
                Assert.Contains("0.20", html);
            }
            finally
            {
                // Restoring the culture and deleting the folder run even when an assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
                Directory.Delete(folder, true);
            }
        }
    }
}
