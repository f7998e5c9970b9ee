using System.Collections.Generic;
using System.IO;
using System.Text;
using Nyquest.Core;
using Nyquest.MIDIConverter.Core;
using Q_Midi.Model;
using Q_Midi.Tests.Melody;
using Xunit;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Job 52: the project's own part of the .qmd build, the converter settings taken from the demo
    /// settings and the .qmd package of the converter's files.
    /// </summary>
    [Collection("Model")]
    public class BuildTests
    {
        [Fact]
        public void ConverterSettingsComeFromTheCurrentChipWithTheOtherChipsBeside()
        {
            using var folder = new TempFolder();
            var project = new QMidiProject(folder.Combine("Song.mpr3"));
            var ny6 = new Ny6DemoSetting();
            var ny7bc = new Ny7bcDemoSetting { Volume = 4, PushPullGain = 7, VoiceOutput = Ny7bcVoiceOutput.DAC, DynamicAllocation = false, TimeInterval = 10.24, DecayTime = 30 };
            project.DemoSettings.Add(ny6);
            project.DemoSettings.Add(ny7bc);
            project.DemoSettings.Current = ny7bc;
            QMidiProjectService service = ServiceAccess.WithProject(project);
            object[] args = { null };

            var config = ServiceAccess.Call(service, "GetQmdConvertSettings2", args) as NY7QMidiConfig;

            Assert.NotNull(config);
            Assert.Empty((List<string>)args[0]);
            Assert.Equal(MidiChipSeries.Ny7BC, config.ChipSeries);
            Assert.Equal(4, config.InitialVolume);
            Assert.Equal(7, config.PushPullGainIndex);
            Assert.Equal(VoiceOutput.DAC, config.VoiceOutput);
            Assert.False(config.DynamicAllocation);
            Assert.Equal(10.24, config.EnvelopeServiceTime);
            Assert.Equal(30, config.EnvelopeDecayTime);
            Assert.IsType<NY6QMidiConfig>(Assert.Single(config.OtherOptions, o => o.Key == ChipFamily.NY6).Value);
        }

        [Fact]
        public void QmdPackageHoldsTheMidiThenTheIdbThenTheOptionsWithItsFormatVersion()
        {
            using var folder = new TempFolder();
            string mid = TestMidi.Write(folder.Combine("a.mid"), 1, 0, (60, 0, 480));
            string idb = folder.Combine("a.idb3");
            string config = folder.Combine("a.cfg");
            File.WriteAllText(idb, "idb");
            File.WriteAllText(config, "cfg");
            var service = new QMidiProjectService();

            foreach (var (pcm8, reduced, version) in new[] { (true, true, 2), (false, true, 1), (false, false, 0) })
            {
                string qmd = folder.Combine("a" + version + ".qmd");
                ServiceAccess.Call(service, "GenerateQmdFile", new List<string> { mid }, idb, config, qmd, pcm8, reduced);

                using (var reader = new BinaryReader(File.OpenRead(qmd), Encoding.UTF8))
                {
                    Assert.Equal("QMD ", Encoding.ASCII.GetString(reader.ReadBytes(4)));
                    Assert.Equal(version, reader.ReadInt32());
                    Assert.Equal(3, reader.ReadInt32());
                    var names = new List<string>();
                    for (int i = 0; i < 3; i++)
                    {
                        names.Add(reader.ReadString());
                        reader.ReadBytes(reader.ReadInt32());
                    }
                    Assert.Equal(new[] { "a.mid", "a.idb3", "a.cfg" }, names);
                }
            }
        }
    }
}
