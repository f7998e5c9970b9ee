/*
 * Tests the demo-script writers by calling them through reflection on a project kept in a
 * temporary folder, then reading the written script back as lines and checking single lines for
 * song numbering, chip settings, key maps and play commands. Project makes one demo setting
 * current, and each test expects the script to follow that setting. Generate rethrows a writer's
 * own exception instead of the reflection wrapper. The last test also builds the written script
 * and unpacks the resulting pack file with Unpack, so its entries can be compared byte for byte
 * with the files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Nyquest.Tools;
using Nyquest.Tools.QCode;
using Nyquest.Tools.QCode.BuildService;
using Q_Midi.Tests.Melody;
using Q_Midi.Tests.Model;
using Xunit;

namespace Q_Midi.Tests.Utility
{
    /// <summary>
    /// Job 55: the .qc demo script that a download writes beside the project (QcFile, called by
    /// QMidiProjectService.Download for the project's current chip), and its build to the .bin.
    /// </summary>
    public class QcFileTests
    {
        /// <summary>
        /// The setting is both added to DemoSettings and made Current; the assertions expect the
        /// script to carry exactly this setting's values.
        /// </summary>
        private static QMidiProject Project(TempFolder folder, IDemoSetting setting)
        {
            // The project file sits in the temporary folder, so scripts, packs and reports written
            // beside it are deleted with the folder.
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            project.DemoSettings.Add(setting);
            project.DemoSettings.Current = setting;
            return project;
        }

        /// <summary>
        /// Runs one of QcFile's writers (the class is internal to the program) and reads the script.
        /// </summary>
        private static string[] Generate(string writer, params object[] args)
        {
            // The writer class is internal, so it is looked up by its full name in the program's
            // assembly; if the name does not match, GetType returns null and the next line throws
            // NullReferenceException.
            Type qcFile = typeof(QMidiProject).Assembly.GetType("Q_Midi.Utility.QcFile");
            try
            {
                // The writers are static, so Invoke gets a null target; args goes through
                // unchanged and must start with the script path string, because that path is read
                // back below.
                qcFile.GetMethod(writer, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Invoke wraps whatever the writer throws in TargetInvocationException; capturing
                // and rethrowing the inner exception keeps its own type and stack trace, so xUnit
                // reports the writer's failure directly.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            // args[0] is the script path the writer was given; the file is read back as whole
            // lines so tests can match exact line text.
            return File.ReadAllLines((string)args[0]);
        }

        /// <summary>
        /// Reads the files a built .bin packs, by name.
        /// </summary>
        internal static Dictionary<string, byte[]> Unpack(string binPath)
        {
            // Layout as read here: 4 bytes skipped, an Int32 entry count, then for each entry a
            // BinaryReader length-prefixed name, an Int32 data length and that many bytes.
            var packed = new Dictionary<string, byte[]>();
            using (var reader = new BinaryReader(File.OpenRead(binPath)))
            {
                reader.ReadBytes(4);
                // The loop stops once the dictionary holds count entries, so a zero count gives an
                // empty result; a repeated name makes Add throw ArgumentException.
                for (int count = reader.ReadInt32(); packed.Count < count;)
                {
                    packed.Add(reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
                }
            }
            return packed;
        }

        /// <summary>
        /// Returns the line after the first exact match; when no line matches, IndexOf gives -1 and
        /// lines[0] comes back, and a match on the last line throws IndexOutOfRangeException.
        /// </summary>
        private static string After(string[] lines, string line)
        {
            return lines[Array.IndexOf(lines, line) + 1];
        }

        [Fact]
        public void DemoScriptNumbersTheSelectedSongsOfTheProjectAndItsPackagesAndCarriesTheNy7Settings()
        {
            using var folder = new TempFolder();
            // Volume 3 reappears as "Vol = 3", the 2000000.0 clock as "Clock = 2M" and "2MHz", and
            // DynamicAllocation false as DynamicOff in the play line.
            var setting = new Ny7bcDemoSetting { Volume = 3, PushPullGain = 1, SystemClock = 2000000.0, DynamicAllocation = false };
            QMidiProject project = Project(folder, setting);
            project.MidFiles.Add(TestMidi.Song("a.mid"));
            // This song is built with false, and the numbering check below expects it to be left
            // out: a.mid and b.mid become M0 and M1.
            project.MidFiles.Add(TestMidi.Song("skipped.mid", false));
            project.MidFiles.Add(TestMidi.Song("b.mid"));
            var package = new MidPackFile { FileName = "Pack.mpk" };
            package.MidFiles.Add(TestMidi.Song("c.mid"));
            project.MidPackFiles.Add(package);

            // The database sits in a Build subfolder, yet the script is expected to name it only
            // by file name, "Song.qmd".
            string[] lines = Generate("GenerateDemoQcFile", folder.Combine("Song.qc"), folder.Combine("Build", "Song.qmd"), project);

            Assert.Equal("Song.qmd", After(lines, "[Melody Database]"));
            // The project's own songs are numbered first and the package's song follows as M2;
            // Song_Cnt counts all three, Pre_Song_Cnt only the two project songs.
            Assert.Equal(new[] { ";M0 = a.mid", ";M1 = b.mid", ";M2 = c.mid" }, Array.FindAll(lines, l => l.StartsWith(";M")));
            Assert.Contains("Song_Cnt = 0x0003", lines);
            Assert.Contains("Pre_Song_Cnt = 0x0002", lines);
            Assert.Contains("ICBody = NY7C345A", lines);
            Assert.Contains("Voice Output = Push-Pull", lines);
            Assert.Contains("Gain = 66%", lines);
            Assert.Contains(";Output Volume = 66%", lines);
            Assert.Contains("Clock = 2M", lines);
            Assert.Contains(";System Clock = 2MHz", lines);
            Assert.Contains("TimeBase = 0.256ms", lines);
            Assert.Contains("    Input0, NoiseFilter_ON, Vol = 3", lines);
            Assert.Contains("Check_Play:DynamicOff, PlayM(IndexH:IndexL), Stop", lines);
        }

        [Fact]
        public void Ny5PlusDemoScriptRunsAtTwoMegahertzWithoutTimeBaseOrNoiseFilter()
        {
            using var folder = new TempFolder();
            // ShiftSemitone 2 is expected as "±2 semitones" and Volume 5 as "Vol = 5";
            // DynamicAllocation is not set here, and the play line is expected to read DynamicOn.
            var setting = new Ny5PlusDemoSetting { VoiceOutput = Ny5PlusVoiceOutput.PWM, PwmCurrent = PwmCurrent2.Large, EnableShiftPitch = true, ShiftSemitone = 2, Volume = 5 };
            QMidiProject project = Project(folder, setting);
            project.MidFiles.Add(TestMidi.Song("a.mid"));

            string[] lines = Generate("GenerateDemoQcFile", folder.Combine("Song.qc"), folder.Combine("Song.qmd"), project);

            Assert.Contains("ICBody = NY5Q342A", lines);
            Assert.Contains("Voice Output = PWM", lines);
            Assert.Contains("PWM Current = Large", lines);
            Assert.Contains("Clock = 2MHz", lines);
            // Only the absence of any line beginning with TimeBase is checked, not a particular
            // replacement line.
            Assert.DoesNotContain(lines, l => l.StartsWith("TimeBase"));
            Assert.Contains(";MIDI Pitch Shift Range = ±2 semitones", lines);
            Assert.Contains("    Input0, Vol = 5", lines);
            Assert.Contains("Check_Play:DynamicOn, PlayM(IndexH:IndexL), Stop", lines);
        }

        [Fact]
        public void Nx1DemoScriptPlaysTheSongsFromTheSpiProjectWithTheGainLevelOfItsIndex()
        {
            using var folder = new TempFolder();
            // PushPullGain 5 is expected as PP_Gain=6 in the power-on line, one more than the
            // value set, and Volume 4 as Vol=4.
            var setting = new Nx1DemoSetting { Nx1IcBody = Nx1IcBody.NX13FM54A, PushPullGain = 5, Volume = 4 };
            QMidiProject project = Project(folder, setting);
            project.MidFiles.Add(TestMidi.Song("a.mid"));
            project.MidFiles.Add(TestMidi.Song("b.mid"));

            // The extra fourth argument is the SPI project path; the script is expected to name it
            // by file name alone, right after [Memory].
            string[] lines = Generate("GenerateNx1DemoQcFile", folder.Combine("Song.qc"), folder.Combine("Song.qmd"), project, folder.Combine("Song.spiprj"));

            Assert.Contains("ICBody = NX13FM54A", lines);
            Assert.Contains("Voice Output = Push-Pull", lines);
            Assert.Contains("High_Clock_Frequency = 16MHz", lines);
            Assert.Contains("SPI0_Data_Access_Mode = Single", lines);
            Assert.Contains("Reset_Pin = PA.8", lines);
            Assert.Equal("SPI0_File = Song.spiprj", After(lines, "[Memory]"));
            Assert.Equal(new[] { ";M0 = a.mid", ";M1 = b.mid" }, Array.FindAll(lines, l => l.StartsWith(";M0") || l.StartsWith(";M1")));
            Assert.Contains(";Key   TR1    TR2    TR3    TR4    TR5    TR6    TR7    TR8/TR8R", lines);
            Assert.Contains("PowerOn:Input0, Vol=4, X0=0, SPIReadIndex(MIDI_Count), PP_Gain=6", lines);
            Assert.Contains("Check_Play:Stop, SPIPlay(ch0, X0), Stop", lines);
            Assert.Contains("TR8:Melody?{Tempo_Inc}", lines);
        }

        [Fact]
        public void Nx1BodyWithSevenKeysHasNoTempoKeyAndPlaysTheCountedSongsFromEmbeddedFlash()
        {
            using var folder = new TempFolder();
            // Embedded flash storage means the script is expected to contain no line mentioning
            // SPI and to name the database under [Melody Database].
            var setting = new Nx1DemoSetting { Nx1IcBody = Nx1IcBody.NX11FS21A, DataStorage = DataStorage.EmbeddedFlash, VoiceOutput = VoiceOutputModeEnum.PWM, SpeakerImpedance = SpeakerImpedance.Ohm_16 };
            QMidiProject project = Project(folder, setting);
            project.MidFiles.Add(TestMidi.Song("a.mid"));
            project.MidFiles.Add(TestMidi.Song("b.mid"));
            // The unselected third song keeps MIDI_Count at 2 in the power-on line.
            project.MidFiles.Add(TestMidi.Song("c.mid", false));

            string[] lines = Generate("GenerateNx1DemoQcFile", folder.Combine("Song.qc"), folder.Combine("Song.qmd"), project, folder.Combine("Song.spiprj"));

            Assert.Contains("ICBody = NX11FS21A", lines);
            Assert.Contains("Speaker = 16ohm", lines);
            Assert.DoesNotContain(lines, l => l.Contains("SPI"));
            Assert.Equal("Song.qmd", After(lines, "[Melody Database]"));
            // This check depends on the exact header position, so adding or removing a line above
            // it breaks the test.
            Assert.Equal(";PD.1:Volume - 1", lines[9]);
            Assert.Contains(";Key   TR1    TR2    TR3     TR4     TR5     TR6    TR7", lines);
            Assert.Contains("Release_PD0_PD1 = Enable", lines);
            Assert.Contains("PowerOn:Input0, Vol=6, X0=0, MIDI_Count=2", lines);
            Assert.Contains("Check_Play:Stop, PlayM(ch0, X0), Stop", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("TR8"));
        }

        [Fact]
        public void DownloadBuildsThePackBinOfAnNx13fm54aScriptAndTheSongsItNamesBesideTheProject()
        {
            using var folder = new TempFolder();
            // Embedded flash is chosen here, and the packed result is expected to hold only the
            // script and the database.
            QMidiProject project = Project(folder, new Nx1DemoSetting { Nx1IcBody = Nx1IcBody.NX13FM54A, DataStorage = DataStorage.EmbeddedFlash });
            project.MidFiles.Add(TestMidi.Song("a.mid"));
            // A small database file is written so the pack has real bytes to carry; its content is
            // compared as written.
            File.WriteAllText(folder.Combine("Song.qmd"), "qmd");
            Generate("GenerateNx1DemoQcFile", folder.Combine("Song.qc"), folder.Combine("Song.qmd"), project, folder.Combine("Song.spiprj"));
            // PackSpi asks the build for the pack file that is read back below.
            var parameter = new QCodeCompilerInvokeParameter(folder.Combine("Song.qc")) { ToolName = "Q-MIDI 4.60", PackSpi = true };

            // as QMidiProjectService's download worker (which names Application) builds the script
            QCodeBuildService.GetInstance(ToolInfoManager.GetInfo(ToolId.NyquestProjectBuilder)).Build(parameter);

            // The pack is expected beside the script, named after it with a "_Pack.bin" suffix.
            Dictionary<string, byte[]> packed = Unpack(folder.Combine("Song_Pack.bin"));
            // Exactly two entries are expected, the script and then the database, both by file
            // name only.
            Assert.Equal(new[] { "Song.qc", "Song.qmd" }, packed.Keys);
            Assert.Equal(File.ReadAllBytes(folder.Combine("Song.qc")), packed["Song.qc"]);
            Assert.Equal(File.ReadAllBytes(folder.Combine("Song.qmd")), packed["Song.qmd"]);
        }
    }
}
