/*
 * Checks that a patch's envelope survives a round trip through an .env file, and that reading
 * refuses bad files. UiDataService.ExportEnvelopeFile or EnvFile.Write writes the envelope points
 * with their tempo, step and interval, and EnvFile.Read turns the file back into an EnvFileInfo
 * that the tests compare with what went in. When reading fails, Read returns null and passes the
 * reason to its message callback. Each test works inside a TempFolder that `using var` disposes
 * when the test returns.
 */
namespace Q_Midi.Tests.Melody
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Text;
    using System.Windows;
    using QMelody.Ui.File.Envelope;
    using QMelody.Ui.Model.Instrument;
    using QMelody.Ui.Service;
    using Xunit;

    /// <summary>
    /// Job 77 and the envelope sources of job 78: .env files written from a patch and read back.
    /// </summary>
    public class EnvelopeTests
    {
        [Fact]
        public void ExportedEnvelopeReadsBackWithItsNodesTempoStepAndInterval()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Lead.env");
            // Three nodes rise from 0 to 255 and fall back to 0, so a read-back that lost or
            // reordered a node would fail the comparison below.
            var patch = new AudioPatchModel
            {
                Step = 256,
                Interval = 8,
                Tempo = 120,
                EnvelopeCollection = new ObservableCollection<Point> { new Point(0, 0), new Point(500, 255), new Point(2000, 0) },
            };
            // The callback records only its success flag, so a failed export shows up as this flag
            // staying false.
            bool exported = false;

            new UiDataService().ExportEnvelopeFile((ok, message) => exported = ok, null, patch, path);

            Assert.True(exported);
            // The file is decoded as ASCII and must begin with the text "dw 0x000,". The
            // newer-version test below writes this same header by hand before its version marker.
            Assert.StartsWith("dw 0x000,", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
            string error = string.Empty;
            // Read returns an object. IsType checks that it is an EnvFileInfo and casts it; error
            // stays empty unless Read reports something.
            var read = Assert.IsType<EnvFileInfo>(new EnvFile().Read(m => error = m, path));
            Assert.Equal(string.Empty, error);
            // Point equality compares X and Y, so each node must come back with its coordinates
            // and in its place.
            Assert.Equal(patch.EnvelopeCollection, read.EnvelopeList);
            // The tuple compares tempo, step and interval in one assertion.
            Assert.Equal((120, 256, 8), (read.Tempo, read.Step, read.Interval));
        }

        [Fact]
        public void EnvelopeOfAnotherIntervalIsReadAsIntervalEight()
        {
            using var folder = new TempFolder();
            string path = folder.Combine("Old.env");
            var info = new EnvFileInfo
            {
                FilePath = path,
                Step = 256,
                Interval = 4,
                Tempo = 90,
                EnvelopeList = new List<Point> { new Point(0, 255), new Point(200, 100), new Point(1000, 0) },
            };
            // Any message from Write or Read fails the test at once. Write must also return true.
            Assert.True(new EnvFile().Write(m => Assert.Fail(m), info));

            var read = (EnvFileInfo)new EnvFile().Read(m => Assert.Fail(m), path);

            // The stored interval 4 is normalised on reading.
            Assert.Equal(8, read.Interval);
            // Worked through: the times 0, 200 and 1000 are doubled to 0, 400 and 2000, while the
            // levels 255, 100 and 0 stay as they were written.
            Assert.Equal(new[] { new Point(0, 255), new Point(400, 100), new Point(2000, 0) }, read.EnvelopeList);
        }

        [Fact]
        public void EnvelopeReaderRefusesMissingForeignAndNewerFiles()
        {
            using var folder = new TempFolder();
            string message = null;
            string missing = folder.Combine("Missing.env");
            // A missing file gives null, and the message names only the file, not its folder.
            Assert.Null(new EnvFile().Read(m => message = m, missing));
            Assert.Equal("Missing.env is not found!", message);

            string foreign = folder.Combine("Foreign.env");
            // This text has a semicolon and a version-like tail but not the expected header, so it
            // is refused as a format error, not as a version.
            File.WriteAllText(foreign, "RIFF;V1.00");
            Assert.Null(new EnvFile().Read(m => message = m, foreign));
            Assert.Equal("Foreign.env file format error!", message);

            string newer = folder.Combine("Newer.env");
            // BinaryWriter.Write(char) writes ';' as a single byte. Write(string) writes a length
            // prefix and then "V2.00". The header is accepted, and only the version is refused.
            using (var writer = new BinaryWriter(File.Create(newer)))
            {
                writer.Write(Encoding.ASCII.GetBytes("dw 0x000"));
                writer.Write(';');
                writer.Write("V2.00");
            }
            Assert.Null(new EnvFile().Read(m => message = m, newer));
            Assert.Equal("Newer.env version is invalid!", message);
        }
    }
}
