/*
 * Covers the service's MIDI package handling: ExportMidiPackage zips MIDI files into an .mpk,
 * ExtractMidPackage unpacks one into a folder, and DeleteMpkFile drops a package from a project.
 * Export and extract are checked byte for byte through a round trip, and one test uses an archive
 * whose entry name climbs out of the target folder. Deletion runs on a project built by hand and
 * wrapped with ServiceAccess.WithProject.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Jobs 59 and 60: export a MIDI package (.mpk) and extract and remove one.
    /// </summary>
    [Collection("Model")]
    public class MidiPackageTests
    {
        [Fact]
        public void ExportedPackageExtractsTheSameMidiFiles()
        {
            using var folder = new TempFolder();
            string one = TestMidi.Write(folder.Combine("Songs", "one.mid"), 1, 0, (60, 0, 480));
            string two = TestMidi.Write(folder.Combine("Songs", "two.mid"), 2, 40, (67, 0, 960), (69, 960, 480));
            string package = folder.Combine("Songs.mpk");
            var service = new QMidiProjectService();

            // Export reports success and leaves no Songs.zip beside the package.
            Assert.True(service.ExportMidiPackage(new List<string> { one, two }, package));
            Assert.False(File.Exists(folder.Combine("Songs.zip")));
            string target = folder.Combine("Extracted");
            Assert.True(service.ExtractMidPackage(new MidPackFile { FilePath = package, FileName = "Songs.mpk" }, target));

            // Only the two MIDI files land in the target, under their own names and byte-identical
            // to the inputs.
            Assert.Equal(new[] { "one.mid", "two.mid" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(File.ReadAllBytes(one), File.ReadAllBytes(Path.Combine(target, "one.mid")));
            Assert.Equal(File.ReadAllBytes(two), File.ReadAllBytes(Path.Combine(target, "two.mid")));
        }

        [Fact]
        public void NothingIsExportedWithoutFilesOrATarget()
        {
            using var folder = new TempFolder();
            string one = TestMidi.Write(folder.Combine("one.mid"), 1, 0, (60, 0, 480));
            var service = new QMidiProjectService();

            // Export returns false for an empty file list, for an empty target path and for a
            // missing input file, and the first case creates no package.
            Assert.False(service.ExportMidiPackage(new List<string>(), folder.Combine("Empty.mpk")));
            Assert.False(service.ExportMidiPackage(new List<string> { one }, string.Empty));
            Assert.False(service.ExportMidiPackage(new List<string> { folder.Combine("missing.mid") }, folder.Combine("Missing.mpk")));
            Assert.False(File.Exists(folder.Combine("Empty.mpk")));
        }

        [Fact]
        public void PackageEntryPointingOutsideIsExtractedInsideUnderANewName()
        {
            using var folder = new TempFolder();
            string package = folder.Combine("Evil.mpk");
            using (var zip = new ZipFile(Encoding.UTF8))
            {
                zip.AddEntry("good.mid", new byte[] { 1, 2, 3 });
                ZipEntry evil = zip.AddEntry("evil.mid", new byte[] { 4, 5, 6 });
                // The entry name is changed after the entry is added, so the archive holds a path
                // that climbs out of the target folder.
                evil.FileName = "../evil.mid";
                zip.Save(package);
            }
            string target = folder.Combine("Extracted");

            bool extracted = new QMidiProjectService().ExtractMidPackage(new MidPackFile { FilePath = package, FileName = "Evil.mpk" }, target);

            // Extraction reports false and writes nothing outside the target. It stores the
            // climbing entry inside the target as Rename_2.mid and still extracts good.mid.
            Assert.False(extracted);
            Assert.False(File.Exists(folder.Combine("evil.mid")));
            Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes(Path.Combine(target, "Rename_2.mid")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "good.mid")));
        }

        [Fact]
        public void RemovedPackageLeavesTheProject()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var setting = new Ny7bcDemoSetting();
            project.DemoSettings.Add(setting);
            project.DemoSettings.Current = setting;
            var first = new MidPackFile { FilePath = folder.Combine("MIDI Package", "A.mpk"), FileName = "A.mpk" };
            var second = new MidPackFile { FilePath = folder.Combine("MIDI Package", "B.mpk"), FileName = "B.mpk" };
            project.MidPackFiles.AddRange(new[] { first, second });
            QMidiProjectService service = ServiceAccess.WithProject(project);
            var removed = new List<MidPackFile>();
            service.MidPackFileRemoved += (s, e) => removed.Add(e.MidPackFile);

            // The first delete finds the package and removes it. A second delete with the same
            // path finds nothing, returns false and raises no second event.
            Assert.True(service.DeleteMpkFile(first.FilePath));
            Assert.False(service.DeleteMpkFile(first.FilePath));

            Assert.Equal(new[] { second }, project.MidPackFiles);
            Assert.Equal(new[] { first }, removed);
            Assert.True(project.IsDirty);
        }
    }
}
