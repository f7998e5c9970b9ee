/*
 * Checks that the status bar view model takes its wave figures from whatever wave the
 * communicating service reports, whether reported directly or as the source of a pitch section,
 * and that the project service's removal event clears it. Each test wires a fresh view model to
 * its own services, so no state carries between tests.
 */
namespace Q_Midi.Tests.ViewModel
{
    using System.Collections.Generic;
    using System.IO;
    using NAudio.Wave;
    using Q_Midi.Model;
    using Q_Midi.Service;
    using Q_Midi.ViewModel;
    using Xunit;

    /// <summary>
    /// Job 62: the status bar's wave information (StatusbarViewModel). Its getters name UiService,
    /// which cannot load without PresentationFramework, so the figures are read where the view model
    /// keeps them.
    /// </summary>
    public class StatusbarTests
    {
        [Fact]
        public void ChosenWaveIsDescribedAndARemovedOneCleared()
        {
            var projectService = new QMidiProjectService();
            var communicatingService = new CommunicatingService();
            var statusbar = new StatusbarViewModel(projectService, communicatingService);
            // Samples is filled apart from SampleData, and the figures below follow its 1234
            // entries, not the two bytes of SampleData.
            var wav = new WavFile { FilePath = "/nowhere/a.wav", SampleRate = 22050, BitsPerSample = 16, Channels = 1, SampleData = new byte[2] };
            wav.Samples.AddRange(new int[1234]);

            communicatingService.ReportWavInfoChanged(wav);

            Assert.Equal(22050d, Reach.Field<double>(statusbar, "_sampleRate"));
            Assert.Equal(16, Reach.Field<int>(statusbar, "_bitDepth"));
            Assert.Equal(1, Reach.Field<int>(statusbar, "_channels"));
            // 1234 samples of 16 bits on one channel make 2468 bytes, which the view model keeps
            // as 2.46.
            Assert.Equal(2.46, Reach.Field<double>(statusbar, "_audioSize"));
            Assert.Equal(1234, Reach.Field<int>(statusbar, "_duration"));

            // The removed wave is a new object that shares only the path with the chosen one, yet
            // the chosen wave is still cleared.
            Reach.Raise(projectService, "WavFileRemoved", new IdbFileEventArgs { WavFiles = new List<WavFile> { new WavFile { FilePath = "/nowhere/a.wav" } } });
            Assert.Null(Reach.Field<WavFile>(statusbar, "_wavFile"));
        }

        [Fact]
        public void WaveWithoutItsSamplesIsReadAgainFromItsFile()
        {
            string folder = Reach.NewFolder();
            try
            {
                string path = Path.Combine(folder, "b.wav");
                // 300 silent 16-bit mono samples at 8000 Hz give 600 bytes of data, hence the 0.6
                // expected below.
                using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
                {
                    writer.WriteSamples(new short[300], 0, 300);
                }
                var communicatingService = new CommunicatingService();
                var statusbar = new StatusbarViewModel(new QMidiProjectService(), communicatingService);
                var wav = new WavFile { FilePath = path, SampleRate = 8000, BitsPerSample = 16, Channels = 1 };

                // The wave has no samples in memory, so reporting a pitch section whose source it
                // is makes the view model read them from the file.
                communicatingService.ReportEditPitchSection(new PitchSection { SourceFile = wav });

                Assert.Equal(300, wav.Samples.Count);
                Assert.Equal(300, Reach.Field<int>(statusbar, "_duration"));
                Assert.Equal(0.6, Reach.Field<double>(statusbar, "_audioSize"));
            }
            finally
            {
                // The recursive delete removes the written wave together with the folder.
                Directory.Delete(folder, true);
            }
        }
    }
}
